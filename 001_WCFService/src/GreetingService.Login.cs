/*
 * Serves JSON responses for sign-in, password handling, profile edits and a few lookups; each
 * method builds a Response, fills Result or the error fields, and returns it through Utils.json.
 * Login and loginWithEmail read one active Users row, merge role profiles such as
 * getTeacherProfile into one dictionary, and set the role flags. They then update LastLogin, save
 * a token through authentication, and put the authorization key in a response header. The
 * LastLogin column ties the methods together: a year of 1900 marks a first login, forgetMyPassword
 * writes 1900-01-01 with a new password, and resetFirstLoginPassword sets it to the server time.
 * The public methods other than ping, forgetMyPassword and the two login methods pass
 * authentication.AuthenticateUser before doing anything else. Each database method opens its own
 * connection from CONN_MAIN and releases its objects through Utils.disposeSQL in finally.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.IO;
using Newtonsoft.Json;
using WCF.Service.jsonObj;
using System.Web;
using System.ServiceModel.Activation;
using System.ServiceModel;


namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Returns every Template3 row as a list of dictionaries with ID, Code and Name; an empty
        /// table gives an empty list, not an error.
        /// </summary>
        public Stream web_getTemplate3Items()
        {
            Response oResponse = new Response();
            // The session check runs before any database work, and a failed check returns the
            // session error at once without opening a connection.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }
            List<object> ResultSet = new List<object>();
            Dictionary<string, object> item = null;
            SqlDataReader oSQLReader = null;
            SqlCommand oSQLCmd = null;
            SqlConnection oSQLConn = null;
            try
            {
                // The using block closes the connection at its end, while the finally block below
                // also disposes the command and reader when an exception leaves the loop early.
                using (oSQLConn = Utils.getConnection(CONN_MAIN))
                {
                    oSQLConn.Open();
                    oSQLCmd = new SqlCommand("SELECT * FROM Template3", oSQLConn);
                    oSQLReader = oSQLCmd.ExecuteReader();
                    while (oSQLReader.Read())
                    {
                        item = new Dictionary<string, object>();
                        // ID goes through ToString and int.Parse, so a NULL ID becomes an empty
                        // string and throws FormatException. Because Result is only assigned after
                        // the loop, that case reaches the catch and no partial list is returned.
                        item["ID"] = int.Parse(oSQLReader["ID"].ToString());
                        item["Code"] = jsonObj.jsonObj.getString(oSQLReader, "Code", "");
                        item["Name"] = jsonObj.jsonObj.getString(oSQLReader, "Name", "");
                        ResultSet.Add(item);
                    }
                }

                oResponse.Result = ResultSet;

            }
            catch (Exception ex)
            {
                // The error code string is handed over with the exception so the handler can fill
                // the response's error fields.
                Utils.handleException(ex, "3-gen-015003", oResponse);
            }
            finally
            {
                Utils.disposeSQL(oSQLConn, oSQLCmd, oSQLReader);
            }

            return Utils.json(oResponse);

        }
        // End of web_getTemplate3Items




        public Stream ping()
        {
            // Runs without the session check and touches no database; Result holds whatever
            // Utils.getWCFPath returns for an empty first argument and null.
            Response rsp = new Response();

            string WCFPath = Utils.getWCFPath("", null);
            rsp.Result = WCFPath;
            return Utils.json(rsp);
        }

        public Stream Login(string Data)
        {
            // Data is JSON with Username and Password, and Username is matched against Users.ID
            // among rows with IsActive=1. An unknown user and a wrong password raise the same
            // ApplicationException text, so the response cannot tell the two cases apart.
            Response rsp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            // A second connection and command are kept for the LastLogin update, because the
            // reader on conn is still open while that update runs.
            SqlConnection connUpdate = null;
            SqlCommand cmdUpdate = null;

            try
            {
                DeviceInfo deviceInfo = Utils.getDeviceInfo();
                Dictionary<string, object> argument = Utils.parseObject(Data);
                Dictionary<string, object> obj = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))

                {
                    conn.Open();
                    // TOP 1 limits the result to one row, so the while loop below runs at most
                    // once and builds the profile of a single account.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE ID = @Username and IsActive=1", conn);
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(argument, "Username")));
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            string storedPassword = dr["Password"].ToString();
                            // encrKey is copied to a local because Decryption takes the key by
                            // ref. The stored value is decrypted and compared with the submitted
                            // Password using string.Equals, which is ordinal and case-sensitive.
                            short key = encrKey;
                            if (jsonObj.jsonObj.getString(argument, "Password", "").Equals(encryption.Decryption(ref storedPassword, ref key)))
                            {
                                // Profiles are merged in a fixed order: student, parent, admin,
                                // supervisor, coordinator, head of department, teacher, then
                                // default school. A user with several role flags gets every
                                // matching profile merged into obj.
                                if (jsonObj.jsonObj.getBool(dr, "IsStudent", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getStudentProfile(jsonObj.jsonObj.getString(dr, "StudentID")));
                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsParent", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getParentProfile(jsonObj.jsonObj.getString(dr, "ParentID"), ""));

                                    // The contract flags come from a second getParentProfile call
                                    // with CONN_MAIN. Any exception here, including a missing key
                                    // in the returned dictionary, is caught, so the login goes on
                                    // without IsSignedContract and IsRejectedContract.
                                    try
                                    {
                                        Dictionary<string, object> parent = getParentProfile(jsonObj.jsonObj.getString(dr, "ParentID"), CONN_MAIN);
                                        obj["IsSignedContract"] = parent["IsSignedContract"];
                                        obj["IsRejectedContract"] = parent["IsRejectedContract"];
                                    }
                                    catch (Exception ex)
                                    {

                                    }

                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsPortalAdmin", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getAdminProfile(jsonObj.jsonObj.getString(dr, "ID")));
                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsPortalSupervisor", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getSupervisorProfile(jsonObj.jsonObj.getString(dr, "ID")));
                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsPortalCoordinator", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getCoordinatorProfile(jsonObj.jsonObj.getString(dr, "ID")));
                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsPortalHeadOfDepartment", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getHeadOfDepartmentProfile(jsonObj.jsonObj.getString(dr, "ID")));
                                }

                                if (jsonObj.jsonObj.getBool(dr, "IsTeacher", false))
                                {
                                    obj = jsonObj.jsonObj.extend(obj, getTeacherProfile(jsonObj.jsonObj.getString(dr, "TeacherID")));
                                }

                                // The default school is merged for every account. The assignments
                                // after it set their keys last, so they replace any key of the
                                // same name that a merged profile supplied.
                                obj = jsonObj.jsonObj.extend(obj, getDefaultSchool(jsonObj.jsonObj.getString(dr, "ID")));

                                // ID is echoed from the request's Username field rather than read
                                // from the row; loginWithEmail reads it from the row instead.
                                obj["ID"] = jsonObj.jsonObj.getString(argument, "Username");
                                obj["IsStudent"] = jsonObj.jsonObj.getBool(dr, "IsStudent", false);
                                obj["IsParent"] = jsonObj.jsonObj.getBool(dr, "IsParent", false);
                                obj["IsTeacher"] = jsonObj.jsonObj.getBool(dr, "IsTeacher", false);
                                obj["IsAdmin"] = jsonObj.jsonObj.getBool(dr, "IsPortalAdmin", false);
                                obj["FullName"] = jsonObj.jsonObj.getString(dr, "FullName");
                                obj["IsSupervisor"] = jsonObj.jsonObj.getBool(dr, "IsPortalSupervisor", false);
                                obj["IsCoordinator"] = jsonObj.jsonObj.getBool(dr, "IsPortalCoordinator", false);
                                obj["IsHeadOfDepartment"] = jsonObj.jsonObj.getBool(dr, "IsPortalHeadOfDepartment", false);
                                obj["IsSystemAdmin"] = jsonObj.jsonObj.getBool(dr, "IsSystemAdmin", false);
                                obj["IsContractAdmin"] = jsonObj.jsonObj.getBool(dr, "IsContractAdmin", false);
                                obj["AllRights"] = jsonObj.jsonObj.getBool(dr, "AllRights", false);
                                obj["Location"] = jsonObj.jsonObj.getInt(dr, "Location", 0);

                                obj["DataUpdated"] = jsonObj.jsonObj.getBool(dr, "DataUpdated", false);

                                // IsValrilix mirrors the IsOwner column; a missing or false
                                // IsOwner gives false.
                                if (jsonObj.jsonObj.getBool(dr, "IsOwner", false))
                                {
                                    obj["IsValrilix"] = true;
                                }
                                else
                                {
                                    obj["IsValrilix"] = false;
                                }

                                // Students and parents get an empty Rights dictionary; every other
                                // account gets getUserRights for its ID.
                                if (jsonObj.jsonObj.getBool(dr, "IsStudent", false) || jsonObj.jsonObj.getBool(dr, "IsParent", false))
                                {
                                    obj["Rights"] = new Dictionary<string, object>();
                                }
                                else
                                {
                                    obj["Rights"] = getUserRights(jsonObj.jsonObj.getString(dr, "ID"));
                                }
                                // A missing LastLogin defaults to "1900-01-01", and any date in
                                // year 1900 marks a first login. For example, after
                                // forgetMyPassword stores 1900-01-01 the next Login reports
                                // FirstLogin true, and after resetFirstLoginPassword stores
                                // GETDATE() it reports false.
                                DateTime LastLogin = Utils.getActualSQLDate(jsonObj.jsonObj.getString(dr, "LastLogin", "1900-01-01"));

                                if (LastLogin.Year == 1900)
                                    obj["FirstLogin"] = true;
                                else
                                    obj["FirstLogin"] = false;

                                rsp.Result = obj;
                                // Update the Last login in the LastLogin.
                                if (jsonObj.jsonObj.getBool(obj, "FirstLogin") == false)
                                {
                                    using (connUpdate = Utils.getConnection(CONN_MAIN))
                                    {
                                        connUpdate.Open();
                                        // cmdUpdate is a method-level variable so the finally
                                        // block can dispose it through disposeSQL even if this
                                        // update throws.
                                        cmdUpdate = null;

                                        string sql = @"Update Users SET LastLogin=@DateTime WHERE ID = @Username";
                                        cmdUpdate = new SqlCommand(sql, connUpdate);
                                        cmdUpdate.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(argument, "Username")));
                                        cmdUpdate.Parameters.Add(new SqlParameter("@DateTime", Utils.getSQLDateTime()));
                                        int i = cmdUpdate.ExecuteNonQuery();

                                        connUpdate.Close();
                                    }
                                }

                                // IP and device validation are requested only for students and
                                // parents. Both flags are passed to SaveToken together with the
                                // account ID.
                                bool ValidateIP = false;
                                bool ValidateDevice = false;
                                if (jsonObj.jsonObj.getBool(dr, "IsStudent", false) || jsonObj.jsonObj.getBool(dr, "IsParent", false))
                                {
                                    ValidateIP = true;
                                    ValidateDevice = true;
                                }

                                string token = authentication.GenerateToken();
                                string authorizationKey = authentication.SaveToken(jsonObj.jsonObj.getString(dr, "ID"), token, ValidateIP, ValidateDevice);
                               
                                // When SaveToken returns a null or empty key, no headers are
                                // added, but Result still carries the full profile.
                                if (!String.IsNullOrEmpty(authorizationKey))
                                {
                                    // Adds ten headers whose names and values are random strings.
                                    // Each length comes from r.Next(20, 25), which gives 20 to 24
                                    // characters. They are added before the authorization key
                                    // header.
                                    Random r = new Random();
                                    for (int i = 0; i < 10; i++)
                                    {
                                        var cookieName = Utils.getRandomString(r.Next(20, 25));
                                        var cookieValue = Utils.getRandomString(r.Next(20, 25));
                                        HttpContext.Current.Response.Headers.Add(cookieName, cookieValue);
                                    }
                                    HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, authorizationKey);
                                }
                                // The log entry records the account ID, the client address from
                                // the current request, and the machine name.
                                writeLogFile("LOGIN", "LOGIN", jsonObj.jsonObj.getString(dr, "ID") + " logged LMS in from IP " + HttpContext.Current.Request.UserHostAddress, jsonObj.jsonObj.getString(dr, "ID"), Environment.MachineName);

                                // Assigns the same obj reference that was set before the LastLogin
                                // update, so Result is unchanged.
                                rsp.Result = obj;
                            }
                            else
                            {
                                throw new ApplicationException("Incorrect username or password");
                            }
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Incorrect username or password");
                    }
                }
            }
            catch (ApplicationException ex)
            {
                // ApplicationException, which carries the credential message, is handled without
                // an error code. Any other exception gets the code below.
                Utils.handleException(ex, rsp);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-gen-005001", rsp);
            }
            finally
            {
                // The update objects are released separately with no reader. disposeSQL receives
                // nulls for them when the password check failed before they were created.
                Utils.disposeSQL(connUpdate, cmdUpdate, null);
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(rsp);
        }
        // End Login method



        public Stream loginWithEmail(string Data)
        {
            // Signs in by looking up the active Users row through the Email field of Data alone
            // and builds the same kind of profile as Login. It differs from Login in these ways:
            // ID comes from the row, IsSystemAdmin and DataUpdated are not set, Rights always
            // comes from getUserRights, and device validation is off.
            Response rsp = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, object> argument = Utils.parseObject(Data);
                Dictionary<string, object> obj = new Dictionary<string, object>();

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // TOP 1 limits the result to one row, so the loop below builds a single
                    // profile even if several active rows share the email.
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email  and IsActive=1", conn);
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(argument, "Email")));
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            if (jsonObj.jsonObj.getBool(dr, "IsStudent", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getStudentProfile(jsonObj.jsonObj.getString(dr, "StudentID")));
                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsParent", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getParentProfile(jsonObj.jsonObj.getString(dr, "ParentID"), ""));
                                // As in Login, a failure while reading the contract flags is
                                // caught and the profile is returned without them.
                                try
                                {
                                    Dictionary<string, object> parent = getParentProfile(jsonObj.jsonObj.getString(dr, "ParentID"), CONN_MAIN);
                                    obj["IsSignedContract"] = parent["IsSignedContract"];
                                    obj["IsRejectedContract"] = parent["IsRejectedContract"];
                                }
                                catch (Exception ex)
                                {

                                }

                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsPortalAdmin", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getAdminProfile(jsonObj.jsonObj.getString(dr, "ID")));
                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsPortalSupervisor", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getSupervisorProfile(jsonObj.jsonObj.getString(dr, "ID")));
                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsPortalCoordinator", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getCoordinatorProfile(jsonObj.jsonObj.getString(dr, "ID")));
                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsPortalHeadOfDepartment", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getHeadOfDepartmentProfile(jsonObj.jsonObj.getString(dr, "ID")));
                            }

                            if (jsonObj.jsonObj.getBool(dr, "IsTeacher", false))
                            {
                                obj = jsonObj.jsonObj.extend(obj, getTeacherProfile(jsonObj.jsonObj.getString(dr, "TeacherID")));
                            }

                            obj = jsonObj.jsonObj.extend(obj, getDefaultSchool(jsonObj.jsonObj.getString(dr, "ID")));

                            // ID is taken from the matched row, since the request carries only
                            // Email.
                            obj["ID"] = jsonObj.jsonObj.getString(dr, "ID");
                            obj["IsStudent"] = jsonObj.jsonObj.getBool(dr, "IsStudent", false);
                            obj["IsParent"] = jsonObj.jsonObj.getBool(dr, "IsParent", false);
                            obj["IsTeacher"] = jsonObj.jsonObj.getBool(dr, "IsTeacher", false);
                            obj["IsAdmin"] = jsonObj.jsonObj.getBool(dr, "IsPortalAdmin", false);
                            obj["FullName"] = jsonObj.jsonObj.getString(dr, "FullName");
                            obj["IsSupervisor"] = jsonObj.jsonObj.getBool(dr, "IsPortalSupervisor", false);
                            obj["IsCoordinator"] = jsonObj.jsonObj.getBool(dr, "IsPortalCoordinator", false);
                            obj["IsHeadOfDepartment"] = jsonObj.jsonObj.getBool(dr, "IsPortalHeadOfDepartment", false);
                            obj["IsContractAdmin"] = jsonObj.jsonObj.getBool(dr, "IsContractAdmin", false);
                            obj["AllRights"] = jsonObj.jsonObj.getBool(dr, "AllRights", false);
                            obj["Location"] = jsonObj.jsonObj.getInt(dr, "Location", 0);
                            if (jsonObj.jsonObj.getBool(dr, "IsOwner", false))
                            {
                                obj["IsValrilix"] = true;
                            }
                            else
                            {
                                obj["IsValrilix"] = false;
                            }
                            // Unlike Login, students and parents also receive rights from
                            // getUserRights here.
                            obj["Rights"] = getUserRights(jsonObj.jsonObj.getString(dr, "ID"));
                            DateTime LastLogin = Utils.getActualSQLDate(jsonObj.jsonObj.getString(dr, "LastLogin", "1900-01-01"));

                            if (LastLogin.Year == 1900)
                                obj["FirstLogin"] = true;
                            else
                                obj["FirstLogin"] = false;

                            rsp.Result = obj;
                            // Update the Last login in the LastLogin.
                            if (jsonObj.jsonObj.getBool(obj, "FirstLogin") == false)
                            {
                                // This connection is owned by the using block alone and is not
                                // passed to disposeSQL.
                                using (SqlConnection Conn = Utils.getConnection(CONN_MAIN))
                                {
                                    Conn.Open();
                                    SqlCommand cmdUpdate = null;

                                    string sql = @"Update Users SET LastLogin=@DateTime WHERE Email = @Email";
                                    cmdUpdate = new SqlCommand(sql, Conn);
                                    cmdUpdate.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(argument, "Email")));
                                    cmdUpdate.Parameters.Add(new SqlParameter("@DateTime", Utils.getSQLDateTime()));
                                    int i = cmdUpdate.ExecuteNonQuery();
                                    Conn.Close();
                                }
                            }

                            // Only IP validation depends on the student or parent flags; the
                            // device flag passed to SaveToken is always false.
                            bool ValidateIP = false;
                            if (jsonObj.jsonObj.getBool(dr, "IsStudent", false) || jsonObj.jsonObj.getBool(dr, "IsParent", false))
                                ValidateIP = true;

                            string token = authentication.GenerateToken();
                            string authorizationKey = authentication.SaveToken(jsonObj.jsonObj.getString(dr, "ID"), token, ValidateIP, false);

                            // The header sequence matches Login: ten random headers of 20 to 24
                            // characters, then the authorization key.
                            if (!String.IsNullOrEmpty(authorizationKey))
                            {
                                Random r = new Random();
                                for (int i = 0; i < 10; i++)
                                {
                                    var cookieName = Utils.getRandomString(r.Next(20, 25));
                                    var cookieValue = Utils.getRandomString(r.Next(20, 25));
                                    HttpContext.Current.Response.Headers.Add(cookieName, cookieValue);
                                }
                                HttpContext.Current.Response.Headers.Add(Authentication.AUTHORIZATION_KEY, authorizationKey);
                            }
                            writeLogFile("LOGIN", "LOGIN", jsonObj.jsonObj.getString(dr, "ID") + " logged LMS in from IP " + HttpContext.Current.Request.UserHostAddress, jsonObj.jsonObj.getString(dr, "ID"), Environment.MachineName);

                            rsp.Result = obj;
                        }
                    }
                    else
                    {
                        // An email with no active row produces the same username-or-password
                        // message that Login uses.
                        throw new ApplicationException("Incorrect username or password");
                    }
                }
            }
            catch (ApplicationException ex)
            {
                Utils.handleException(ex, rsp);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-gen-005001", rsp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(rsp);
        }
        // End Login method

        private Dictionary<string, object> getTeacherProfile(string TeacherID)
        {
            // Returns the Teachers row for TeacherID as a dictionary; no match gives an empty
            // dictionary. Because row is replaced on each Read, several matches leave the last
            // row's values. On any exception the result holds only an "exception" key with the
            // message, and callers receive it like any other profile.
            Dictionary<string, object> row = new Dictionary<string, object>();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            SqlCommand command = null;

            try
            {
                using (connection = Utils.getConnection(CONN_MAIN))
                {
                    connection.Open();
                    command = new SqlCommand("SELECT * FROM Teachers WHERE ID = @TeacherID", connection);
                    command.Parameters.Add(new SqlParameter("@TeacherID", TeacherID));
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        row = new Dictionary<string, object>();
                        // The ID column is exposed as TeacherID and the PicPath column as
                        // ProfilePicture; missing columns fall back to 0 or an empty string.
                        row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        row["Code"] = jsonObj.jsonObj.getString(reader, "Code", "");
                        row["Name"] = jsonObj.jsonObj.getString(reader, "Name", "");
                        row["FirstNameE"] = jsonObj.jsonObj.getString(reader, "FirstNameE", "");
                        row["SecondNameE"] = jsonObj.jsonObj.getString(reader, "SecondNameE", "");
                        row["ThirdNameE"] = jsonObj.jsonObj.getString(reader, "ThirdNameE", "");
                        row["FamilyNameE"] = jsonObj.jsonObj.getString(reader, "FamilyNameE", "");
                        row["Mobile"] = jsonObj.jsonObj.getString(reader, "Mobile", "");
                        row["Tel"] = jsonObj.jsonObj.getString(reader, "Tel", "");
                        row["Address"] = jsonObj.jsonObj.getString(reader, "Address", "");
                        row["ProfilePicture"] = jsonObj.jsonObj.getString(reader, "PicPath", "");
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


        public Stream resetFirstLoginPassword(string Data)
        {
            // Stores the new Password, encrypted with encrKey, for the Users row whose ID equals
            // Username. It also sets LastLogin to GETDATE(), so the next Login no longer reports
            // FirstLogin.
            Response rsp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(rsp);
                return Utils.json(rsp);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, object> argument = Utils.parseObject(Data);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("UPDATE Users SET Password = @Password, LastLogin = GETDATE() WHERE ID = @Username", conn);
                    string password = jsonObj.jsonObj.getString(argument, "Password");
                    // encrKey is copied to a local because Encrypt takes both the text and the key
                    // by ref.
                    short key = encrKey;
                    cmd.Parameters.Add(new SqlParameter("@Password", encryption.Encrypt(ref password, ref key)));
                    cmd.Parameters.Add(new SqlParameter("@Username", jsonObj.jsonObj.getString(argument, "Username")));
                    int nResult = cmd.ExecuteNonQuery();
                    // When no row matched, nResult is 0, so the response carries Error true,
                    // ErrorNumber 0 and a text message instead of true.
                    if (nResult < 1)
                    {
                        rsp.Error = true;
                        rsp.ErrorNumber = nResult;
                        rsp.Result = "Could not set password";
                    }
                    else
                    {
                        rsp.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "2-gen-005003", rsp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(rsp);
        }

        #region Forget my Password Section


        /// <summary>
        /// This method has no session check. It finds a Users row by Email, replaces the password
        /// with a new Utils.getRandomNumber(6) value stored encrypted, and resets LastLogin to
        /// 1900-01-01. It then emails the user ID and the new password to that address.
        /// </summary>
        public Stream forgetMyPassword(string Args)
        {
            String Email = null;
            String ID = null;
            String FullName = null;

            // The new password is generated before the lookup and is simply dropped when no row
            // matches.
            string newPassword = Utils.getRandomNumber(6);
            Dictionary<string, object> arg = Utils.parseObject(Args);
            // As set here, isEmailing is true, so both the SET clause and the email below are
            // always produced.
            bool isEmailing = true;

            Email = jsonObj.jsonObj.getString(arg, "Email");

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            Dictionary<string, object> mapping = new Dictionary<string, object>();
            Response response = new Response();

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();
                    cmd = new SqlCommand();
                    dr = null;
                    cmd = new SqlCommand("SELECT TOP 1 * FROM Users WHERE Email = @Email", conn);
                    cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(arg, "Email")));
                    dr = cmd.ExecuteReader();
                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            ID = jsonObj.jsonObj.getString(dr, "ID");
                            FullName = jsonObj.jsonObj.getString(dr, "FullName");
                        }
                        // The reader must be closed before cmd is reused for ExecuteNonQuery on
                        // the same connection, because an open reader blocks further commands on
                        // it.
                        dr.Close();

                        string sql = "UPDATE Users SET ";
                        if (isEmailing)
                        {
                            sql += " Password = @Password, LastLogin = @LastLogin";
                            string password = newPassword;
                            short key = encrKey;
                            // The parameters are added to the same cmd that ran the SELECT, so
                            // @Email is already present. The final statement, UPDATE Users SET
                            // Password = @Password, LastLogin = @LastLogin WHERE Email = @Email,
                            // therefore has all three values.
                            cmd.Parameters.Add(new SqlParameter("@Password", encryption.Encrypt(ref password, ref key)));
                            // Writing 1900-01-01 makes the next Login or loginWithEmail report
                            // FirstLogin true.
                            cmd.Parameters.Add(new SqlParameter("@LastLogin", "1900-01-01"));
                        }
                        // The WHERE clause matches every Users row with this address, active or
                        // not, while ID and FullName for the email come from the single row read
                        // above.
                        sql += " WHERE Email = @Email";
                        cmd.Connection = conn;
                        cmd.CommandText = sql;
                        // The email goes out only when the update changed at least one row and an
                        // Email was supplied.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            if (!string.IsNullOrEmpty(Email) && isEmailing)
                            {
                                string msgbody = "Dear " + FullName + "," + Environment.NewLine + Environment.NewLine + "Your Username is " + ID + Environment.NewLine + Environment.NewLine + "Your new  password is " + newPassword + Environment.NewLine + Environment.NewLine + "Regards," + Environment.NewLine + "Learning Management  Team";
                                Utils.sendEmail("", Email, "Forgot My Password", msgbody, null, false);
                            }

                        }
                        // Result is true once a matching row was found, whether or not the update
                        // changed rows or the email was sent.
                        response.Result = true;
                    }
                    else
                    {
                        // With no matching row, the reader is closed and the response reports
                        // Error with ErrorNumber 0.
                        dr.Close();
                        response.Error = true;
                        response.ErrorNumber = 0;
                        response.Result = "Could not set password";
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-not-010001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }
        #endregion
        // End forget my Password



        #region tasks

        public Stream updateParentProfile(string Arg)
        {
            // Updates Users.FullName and the Tel and Email of the Std_Father row linked through
            // Users.ParentID in one transaction, and each update must change at least one row. For
            // example, a user whose ParentID matches no Std_Father row makes the second update
            // affect 0 rows. That throws an ApplicationException, and the FullName change is
            // undone.
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlTransaction transaction = null;
            try
            {
                Dictionary<string, Object> param = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The transaction runs at ReadUncommitted isolation, and both commands are
                    // bound to it so they commit or roll back together.
                    using (transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        cmd = new SqlCommand("UPDATE Users SET FullName = @FullName WHERE ID = @UserID", conn, transaction);
                        cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID")));
                        cmd.Parameters.Add(new SqlParameter("@FullName", jsonObj.jsonObj.getString(param, "FullName")));
                        if (cmd.ExecuteNonQuery() < 1)
                        {
                            throw new
                             ApplicationException("Could not update profile!");
                        }

                        cmd = new
                        SqlCommand("UPDATE s SET s.Tel = @Tel, s.Email = @Email FROM Std_Father s INNER JOIN Users u ON s.ID = u.ParentID WHERE u.ID = @UserID", conn, transaction);
                        cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(param, "Tel")));
                        cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(param, "Email")));
                        if (cmd.ExecuteNonQuery() < 1)
                        {
                            throw new ApplicationException("Could not update profile!");
                        }
                        // Result is set to true just before Commit, so the success value and the
                        // committed changes come from the same path.
                        response.Result = true;
                        transaction.Commit();
                    }
                    conn.Close();
                }
            }
            catch (ApplicationException ex)
            {
                // If the using block's disposal has already ended the uncommitted transaction, its
                // Connection is null and this Rollback is skipped.
                if (transaction != null && transaction.Connection != null)
                { transaction.Rollback(); }
                Utils.handleException(ex, response);
            }
            catch (Exception ex)
            {
                // Other exceptions get no explicit rollback here; the using block disposes the
                // uncommitted transaction, which rolls it back.
                Utils.handleException(ex, response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }
            return Utils.json(response);
        }


        public Stream updateStudentProfile(string Arg)
        {
            // Works like updateParentProfile, but the second update targets the Students row
            // linked through Users.StudentID. Again, both updates must change at least one row or
            // neither is kept.
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlTransaction transaction = null;
            try
            {
                Dictionary<string, Object> param = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    using (transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        // FullName is written first; if the Students update then matches nothing,
                        // the exception path rolls this change back as well.
                        cmd = new SqlCommand("UPDATE Users SET FullName = @FullName WHERE ID = @UserID", conn, transaction);
                        cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID")));
                        cmd.Parameters.Add(new SqlParameter("@FullName", jsonObj.jsonObj.getString(param, "FullName")));
                        if (cmd.ExecuteNonQuery() < 1)
                        {
                            throw new
                             ApplicationException("Could not update profile!");
                        }
                        cmd = new
                          SqlCommand("UPDATE s SET s.Tel = @Tel, s.Email = @Email FROM Students s INNER JOIN Users u ON s.ID = u.StudentID WHERE u.ID = @UserID", conn, transaction);
                        cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(param, "UserID")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(param, "Tel")));
                        cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(param, "Email")));
                        if (cmd.ExecuteNonQuery() < 1)
                        {
                            throw new ApplicationException("Could not update profile!");
                        }
                        response.Result = true;
                        transaction.Commit();
                    }
                    conn.Close();
                }
            }
            catch (ApplicationException ex)
            {
                // Skips Rollback once disposal has already ended the transaction, as in
                // updateParentProfile.
                if (transaction != null && transaction.Connection != null)
                { transaction.Rollback(); }
                Utils.handleException(ex, response);
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, null);
            }
            return Utils.json(response);
        }
#endregion



        public Stream web_getSerial(string TableName)
        {
            // Returns the Tables_SN settings for TableName: SN as a string, plus IsSerial, Prefix
            // and Suffix. A name with no row yields Error with a message that includes the name.
            Response oResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }
            SqlCommand SQLCmd = null;
            SqlDataReader SQLReader = null;
            SqlConnection SQLConn = null;
            try
            {
                using (SQLConn = Utils.getConnection(CONN_MAIN))
                {
                    Dictionary<string, Object> oResultsSet = new Dictionary<string, Object>();
                    // The table name is bound as a parameter, so it is only compared as a value
                    // against Table_Name and never becomes part of the SQL text.
                    string SQL = "SELECT Top 1 * FROM Tables_SN where Table_Name= @TableName";
                    SQLCmd = new SqlCommand(SQL, SQLConn);
                    SQLCmd.Parameters.Add(new SqlParameter("@TableName", TableName));
                    // The command is created before the connection opens; only ExecuteReader needs
                    // the connection open.
                    SQLConn.Open();

                    SQLReader = SQLCmd.ExecuteReader();
                    if (SQLReader.HasRows)
                    {
                        while (SQLReader.Read())
                        {
                            // TOP 1 gives at most one row, so these keys are set once; missing
                            // columns fall back to an empty string or false.
                            oResultsSet["SN"] = jsonObj.jsonObj.getString(SQLReader, "SN", "");
                            oResultsSet["IsSerial"] = jsonObj.jsonObj.getBool(SQLReader, "IsSerial", false);
                            oResultsSet["Prefix"] = jsonObj.jsonObj.getString(SQLReader, "Prefix", "");
                            oResultsSet["Suffix"] = jsonObj.jsonObj.getString(SQLReader, "Suffix", "");

                        }
                        oResponse.Result = oResultsSet;
                    }
                    else
                    {
                        oResponse.Error = true;
                        oResponse.Result = "The Table Name " + TableName + " Does not Exist in Tables_SN.";
                    }

                    // The reader and connection are closed here on the normal path; on an
                    // exception the finally block releases them through disposeSQL.
                    SQLReader.Close();
                    SQLConn.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-005006", oResponse);
            }
            finally
            {
                Utils.disposeSQL(SQLConn, SQLCmd, SQLReader);
            }

            return Utils.json(oResponse);

        }
        // End of web_getSerial
    }
}
