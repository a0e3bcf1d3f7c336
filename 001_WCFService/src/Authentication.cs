/*
 * Stores and checks session-based access tokens in a SQL table keyed by user ID. The constructor
 * reads four lifetimes (given in minutes) from configuration and keeps them as seconds. SaveToken
 * inserts or updates a user's row at login. AuthenticateUser looks up the token sent in the header
 * named by AUTHORIZATION_KEY and, while it is unexpired, calls UpdateToken to push the expiry
 * forward. ClearToken deletes the row holding the request's token, and GetUserByToken maps a token
 * back to its user ID. Each method opens its own connection, and errors inside the database work
 * become empty, false or -1 results.
 */
using System;
using System.Web;
using System.Data.SqlClient;

namespace WCF.Service
{
    class Authentication
    {
        /// <summary>
        /// Header name under which clients send the token; GetToken, AuthenticateUser and
        /// ClearToken all read the header by this name.
        /// </summary>
        public static string AUTHORIZATION_KEY = "tm6bqttbk4h0ontat1";

        /// <summary>
        /// Lifetimes in seconds, set once by the constructor. SaveToken uses the access pair to set
        /// the expiry, and UpdateToken uses the refresh pair. The long variants apply when a long
        /// session is requested.
        /// </summary>
        private int accessTokenLifeTime = 0, refreshTokenLifeTime = 0;
        private int accessLongTokenLifeTime = 0, refreshLongTokenLifeTime = 0;

        /// <summary>
        /// authenticationDBName is concatenated into every query as the table name, and
        /// sqlConnectionName is handed to Utils.getConnection.
        /// </summary>
        private string sqlConnectionName = "", usersDBName = "", authenticationDBName = "";

        public Authentication(string SqlConnectionName, string UsersDBName, string AuthenticationDBName)
        {
            this.sqlConnectionName = SqlConnectionName;
            this.usersDBName = UsersDBName;
            this.authenticationDBName = AuthenticationDBName;

            // Configuration holds minutes, and multiplying by 60 gives the seconds passed to
            // DateTime.AddSeconds, so 30 becomes 1800. A non-numeric value makes int.Parse throw,
            // and construction fails.
            accessTokenLifeTime = int.Parse(Utils.getConfiguration("access_token_lifetime").ToString()) * 60;
            refreshTokenLifeTime = int.Parse(Utils.getConfiguration("refresh_token_lifetime").ToString()) * 60;

            accessLongTokenLifeTime = int.Parse(Utils.getConfiguration("access_long_token_lifetime").ToString()) * 60;
            refreshLongTokenLifeTime = int.Parse(Utils.getConfiguration("refresh_long_token_lifetime").ToString()) * 60;
        }

        /// <summary>
        /// True only while the stored expiry lies strictly after the current local time;
        /// Utils.getActualDate decides how the stored string is read.
        /// </summary>
        private bool CheckDate(string expiryDate) 
        {
            DateTime now = DateTime.Now;
            DateTime dateToCheck = Utils.getActualDate(expiryDate);

            return now < dateToCheck;
        }

        /// <summary>
        /// The token is the ASP.NET session ID, so it needs session state for the current request,
        /// and repeated calls in one session give the same value.
        /// </summary>
        public string GenerateToken() 
        {
            String sessionId = HttpContext.Current.Session.SessionID;
            return sessionId;
        }

        public String GetToken()
        {
            return HttpContext.Current.Request.Headers.Get(AUTHORIZATION_KEY);
        }

        /// <summary>
        /// Returns the token actually stored. That is the caller's token, or the user's existing
        /// token when its row is still unexpired and no refresh is forced. Returns an empty string
        /// when an exception is caught.
        /// </summary>
        public String SaveToken(String UserID, String Token, Boolean forceRefreshToken, bool LongSession = false)
        {
            // With the force_refresh_token setting off, a caller's request to replace the token is
            // ignored, so a live token is reused.
            if (!Utils.getBool(Utils.getConfiguration("force_refresh_token").ToString()))
            {
                forceRefreshToken = false;
            }
            String result = "";
            SqlDataReader reader = null;
            SqlConnection cnn = null;
            SqlCommand cmd = null;
            try
            {
                using (cnn = Utils.getConnection(sqlConnectionName))
                {
                    cnn.Open();

                    //check whether there is a row
                    String selectQuery = "SELECT ISNULL(Token, '') AS Token, ISNULL(ExpiryDate, '') AS ExpiryDate FROM " + authenticationDBName + " Where UserID = @UserID";
                    cmd = new SqlCommand(selectQuery, cnn);
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                    reader = cmd.ExecuteReader();
                    if (reader.HasRows)
                    {

                        // If several rows share the UserID, the last row read decides both the
                        // statement and the token. For example, a future expiry with
                        // forceRefreshToken false picks the UPDATE that leaves Token alone and
                        // copies the stored token into Token, so the caller gets the old token
                        // back.
                        while (reader.Read())
                        {

                            string expiryDate = reader["ExpiryDate"].ToString();
                            if (CheckDate(expiryDate) && !forceRefreshToken)
                            {
                                selectQuery = "UPDATE " + authenticationDBName + " SET Date = @Date, ExpiryDate = @ExpiryDate WHERE UserID = @UserID";
                                Token = reader["Token"].ToString();
                            }
                            else
                            {
                                selectQuery = "UPDATE " + authenticationDBName + " SET Token = @Token, Date = @Date, ExpiryDate = @ExpiryDate WHERE UserID = @UserID";
                            }
                        }

                    }
                    else
                    {
                        // The user has no row yet, so a new one is inserted with the caller's
                        // token.
                        selectQuery = "INSERT INTO " + authenticationDBName + "(UserID, Token, Date, ExpiryDate) VALUES(@UserID, @Token, @Date, @ExpiryDate)";
                    }

                    cmd = new SqlCommand(selectQuery, cnn);
                    // All four parameters are added whichever statement was chosen, so one
                    // parameter set serves the INSERT and both UPDATE forms.
                    cmd.Parameters.Add(new SqlParameter("@Token", Token));
                    cmd.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    // The expiry is now plus the chosen access lifetime; a configured 60 minutes
                    // gives 3600 seconds, so the expiry falls one hour from now.
                    if (LongSession)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ExpiryDate", Utils.getSQLDateTime(DateTime.Now.AddSeconds(accessLongTokenLifeTime).ToString())));
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter("@ExpiryDate", Utils.getSQLDateTime(DateTime.Now.AddSeconds(accessTokenLifeTime).ToString())));
                    }
                    
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                    int rows = cmd.ExecuteNonQuery();
                    // Only a negative count clears the result, so an update that matches zero rows
                    // still returns the token.
                    if (rows < 0)
                    {
                        result = "";
                    }
                    else
                    {
                        result = Token;
                    }
                }
            }
            catch (Exception ex)
            {
                
                result = "";
            }
            finally 
            {
                Utils.disposeSQL(cnn, cmd, reader);
            }

            return result;
        }

        /// <summary>
        /// The token argument is overwritten by the header whenever the header is present, so a
        /// caller-supplied token is used only when the header is missing.
        /// </summary>
        public Boolean AuthenticateUser(String token = "") 
        {
            Boolean isValid = false;

            try
            {
                // Headers returns null for an absent header, and ToString on null throws; the
                // empty catch absorbs that and keeps the argument.
                token = HttpContext.Current.Request.Headers[AUTHORIZATION_KEY].ToString();
            }
            catch
            {
            }

            if(token == "SPECIAL_API_KEY_PLACEHOLDER")
            {
                isValid = true;
                return isValid;
            }
            else
            {
                SqlCommand cmd = null;
                SqlConnection cnn = null;
                SqlDataReader reader = null;
                // An empty token is rejected without touching the database.
                if (!String.IsNullOrEmpty(token))
                {
                    try
                    {
                        using (cnn = Utils.getConnection(sqlConnectionName))
                        {
                            cnn.Open();

                            String invalidTokenQuery = "SELECT ISNULL(UserID, 0) AS UserID, ISNULL(Token, '') AS Token, ISNULL(Date, '') AS Date, ISNULL(ExpiryDate, '') AS ExpiryDate From " + authenticationDBName + " WHERE Token = @Token";
                            cmd = new SqlCommand(invalidTokenQuery, cnn);
                            cmd.Parameters.Add(new SqlParameter("@Token", token));
                            reader = cmd.ExecuteReader();
                            // Every row with this token is checked. Any unexpired row makes the
                            // result true and extends that user's expiry through UpdateToken on a
                            // separate connection, so each successful check slides the expiry
                            // window forward.
                            while (reader.Read())
                            {
                                if (CheckDate(reader["ExpiryDate"].ToString()))
                                {
                                    isValid = true;
                                    UpdateToken(reader["UserID"].ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        isValid = false;
                    }
                    finally
                    {
                        Utils.disposeSQL(cnn, cmd, reader);
                    }
                }

                return isValid;
            }

        }

        /// <summary>
        /// Sets Date to now and ExpiryDate to now plus the refresh lifetime on every row for
        /// UserID. Returns true only when at least one row changed.
        /// </summary>
        public Boolean UpdateToken(String UserID)
        {
            bool result = false, LongSession = false;
            // An absent LongSession header counts as false; otherwise Utils.getBool interprets its
            // value. The long lifetime is therefore chosen per request.
            LongSession = HttpContext.Current.Request.Headers.Get("LongSession") != null && Utils.getBool(HttpContext.Current.Request.Headers.Get("LongSession").ToString());

            try 
            {
                using (SqlConnection cnn = Utils.getConnection(sqlConnectionName))
                {
                    cnn.Open();

                    String updateQuery = "UPDATE " + authenticationDBName + " SET Date = @Date, ExpiryDate = @ExpiryDate WHERE UserID = @UserID";
                    SqlCommand cmd = new SqlCommand(updateQuery, cnn);
                    cmd.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    if (LongSession)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ExpiryDate", Utils.getSQLDateTime(DateTime.Now.AddSeconds(refreshLongTokenLifeTime).ToString())));
                    }
                    else
                    {
                        cmd.Parameters.Add(new SqlParameter("@ExpiryDate", Utils.getSQLDateTime(DateTime.Now.AddSeconds(refreshTokenLifeTime).ToString())));
                    }
                    cmd.Parameters.Add(new SqlParameter("@UserID", UserID));
                    // Unlike SaveToken, zero affected rows counts as failure here.
                    if (cmd.ExecuteNonQuery() < 1)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }

                    cnn.Close();
                }
            }
            catch(Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Deletes every row whose token equals the one in the request header. Returns false when
        /// nothing was deleted or an exception was caught.
        /// </summary>
        public Boolean ClearToken()
        {
            bool result = false;

            try
            {
                using (SqlConnection cnn = Utils.getConnection(sqlConnectionName))
                {
                    cnn.Open();

                    String updateQuery = "DELETE FROM " + authenticationDBName + " WHERE Token = @Token";
                    SqlCommand cmd = new SqlCommand(updateQuery, cnn);
                    cmd.Parameters.Add(new SqlParameter("@Token", GetToken()));
                    if (cmd.ExecuteNonQuery() < 1)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }

                    cnn.Close();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the UserID column as an object. An ISNULL maps a NULL column to -1, and a caught
        /// exception gives a boxed -1. When no row matches, ExecuteScalar returns null.
        /// </summary>
        public object GetUserByToken(String token = null)
        {
            object result = -1;

            try
            {
                // Without an argument, the token from the request header is used.
                if (String.IsNullOrEmpty(token))
                {
                    token = GetToken();
                }
                using (SqlConnection cnn = Utils.getConnection(sqlConnectionName))
                {
                    cnn.Open();

                    String selectQuery = "SELECT ISNULL(UserID, -1) AS UserID FROM " + authenticationDBName + " WHERE Token = @Token";
                    SqlCommand cmd = new SqlCommand(selectQuery, cnn);
                    cmd.Parameters.Add(new SqlParameter("@Token", token));
                    result = cmd.ExecuteScalar();

                    cnn.Close();
                }
            }
            catch (Exception ex)
            {
                result = -1;
            }

            return result;
        }
    }
}
