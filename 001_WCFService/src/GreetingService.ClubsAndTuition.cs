/*
 * Web endpoints cover club registration, parent push notifications and a listing of daily homework
 * subjects for a class section. Every method first checks the session with
 * authentication.AuthenticateUser; on failure it returns a session-error Response without touching
 * the database. Arguments arrive as JSON text parsed by Utils.parseObject, or as plain strings for
 * the test endpoint, and are read with jsonObj defaults before becoming parameters of a stored
 * procedure or SQL statement on CONN_MAIN. Notifications share one loop: select the DeviceTokens
 * rows of a FatherID, build a PushDevice per row and send through the default PushNotifications
 * instance. Exceptions go to Utils.handleException with an error code.
 */
using AdvancedStringBuilder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Web.Security;
using WCF.Service.jsonObj;

using System.Drawing.Imaging;
using Amazon.S3;
using Amazon;
using Amazon.S3.Model;
using System.Threading;

namespace WCF.Service
{
    public partial class GreetingService
    {
        /// <summary>
        /// Registers a student in a club activity through web_StudentsRegisterInClub. When the
        /// EnableClubNotifications system parameter is true, it also notifies the parent's devices
        /// on a background thread. The JSON argument supplies ActivityID, StudentID, Class, Section
        /// and FatherID; missing ints become 0 and missing strings become empty.
        /// </summary>
        public Stream web_registerInClub(String Args)
        {
            Response response = new Response();
            
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlConnection connNotifications = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_StudentsRegisterInClub", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(args, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Class", jsonObj.jsonObj.getString(args, "Class", "")));
                    cmd.Parameters.Add(new SqlParameter("@Section", jsonObj.jsonObj.getString(args, "Section", "")));
                    
                    // The scalar result is converted through its string form, so a null or DBNull
                    // result raises an exception that lands in the outer catch. For example, a
                    // returned 5 means success, while -2 is reported back as ErrorNumber -2.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());
                    // Values below 1 count as a failed registration: the raw value is returned as
                    // ErrorNumber with a fixed message, and no notification is sent.
                    if (ret < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = ret;
                        response.Result = "Could not register";
                    }
                    else
                    {


                        response.Result = true;

                        // Parameters come from the SystemParameters singleton. The flag defaults
                        // to false, so notifications stay off when the key is absent.
                        Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();

                        if (jsonObj.jsonObj.getBool(systemParameters, "EnableClubNotifications", false))
                        {
                            using (connNotifications = Utils.getConnection(CONN_MAIN))
                            {
                                connNotifications.Open();

                                try
                                {
                                    
                                    // The send runs on a new thread so the response does not wait
                                    // for it. The thread opens its own connection, because the
                                    // request's connections are disposed once this method returns.
                                    new Thread(new ThreadStart(() =>
                                    {
                                        try
                                        {
                                            //Send Invite Notification
                                            PushNotification notification = new PushNotification();
                                            // Title and message come from system parameters,
                                            // falling back to a fixed text when a key is missing.
                                            notification.Title = jsonObj.jsonObj.getString(systemParameters, "ClubNotificationParentsTitle", "Club registration");
                                            notification.Message = jsonObj.jsonObj.getString(systemParameters, "ClubNotificationParentsMessage", "Club registration");
                                            // The payload carries NotificationID 0 for every club
                                            // notification.
                                            notification.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                                            string SQL = "SELECT * FROM DeviceTokens WHERE FatherID = @FatherID";
                                            using (SqlConnection threadConn = Utils.getConnection(CONN_MAIN))
                                            using (SqlCommand threadCmd = new SqlCommand(SQL, threadConn))
                                            {
                                                threadConn.Open();
                                                // FatherID is read from the request args; if it is
                                                // absent, the query uses 0.
                                                threadCmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(args, "FatherID", 0)));
                                                using (SqlDataReader threadReader = threadCmd.ExecuteReader())
                                                {
                                                    while (threadReader.Read())
                                                    {
                                                        PushDevice device = new PushDevice();
                                                        // Each token row produces one send. The platform
                                                        // string is mapped by PushDevice.GetPlatform and
                                                        // sent without filtering, whereas the test endpoint
                                                        // skips unknown platforms.
                                                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(threadReader, "Platform", ""));
                                                        device.Token = jsonObj.jsonObj.getString(threadReader, "Token", "");

                                                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                                                    }

                                                    threadReader.Close();
                                                }
                                            }
                                        }
                                        catch (Exception threadEx)
                                        {
                                            // Errors on the thread are logged through
                                            // handleException with a throwaway Response, so they
                                            // never change what the caller has already received.
                                            Utils.handleException(threadEx, "1-adm-001004", new Response());
                                        }
                                    })).Start();
                                }
                                catch (Exception ex)
                                {

                                }

                                connNotifications.Close();

                                // With notifications enabled, the caller gets a bare serialised
                                // true rather than the Response wrapper. The return happens right
                                // after the thread is started, without waiting for it.
                                return Utils.json(true);
                            }
                        }
                        
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Parse, connection and procedure errors are reported with code 1-adm-001004, the
                // same code web_unRegisterInClub uses.
                Utils.handleException(e, "1-adm-001004", response);
            }
            finally
            {
                // Both connection groups go to disposeSQL in finally, so they are released on the
                // early return and on exceptions alike.
                Utils.disposeSQL(connNotifications, cmdNotifications, readerNotifications);
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Sends one push message to every device token registered for the given FatherID, with
        /// Title and Message taken from the JSON argument (empty when missing). Sending happens on
        /// the request thread, so the call returns only after the sender has been called for each
        /// device.
        /// </summary>
        public Stream web_tuitionNotify(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlConnection connNotifications = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);

                //Get father tokens
                using (connNotifications = Utils.getConnection(CONN_MAIN))
                {
                    connNotifications.Open();

                    PushNotification notification = new PushNotification();
                    notification.Title = jsonObj.jsonObj.getString(args, "Title", "");
                    notification.Message = jsonObj.jsonObj.getString(args, "Message", "");

                    string SQL = "SELECT * FROM DeviceTokens WHERE FatherID = @FatherID";
                    cmdNotifications = new SqlCommand(SQL, connNotifications);
                    // Zero token rows is not an error: the loop simply sends nothing and the
                    // method still returns true.
                    cmdNotifications.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(args, "FatherID", 0)));
                    readerNotifications = cmdNotifications.ExecuteReader();
                    while (readerNotifications.Read())
                    {
                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                        device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");

                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                    }

                    readerNotifications.Close();
                    connNotifications.Close();

                    // On success the return value is a serialised true, not the Response object;
                    // response is only used on the error path.
                    return Utils.json(true);
                }
                
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-par-0010010", response);
            }
            finally
            {
                Utils.disposeSQL(connNotifications, cmdNotifications, readerNotifications);
                Utils.disposeSQL(conn, cmd);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Test variant of the tuition notification that takes Title, Message and FatherID as
        /// separate strings. FatherID goes through int.Parse, so a non-numeric value ends in the
        /// 1-par-0010010 error response.
        /// </summary>
        public Stream web_tuitionNotifyTest(string Title, string Message, string FatherID)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlConnection connNotifications = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;

            try
            {

                using (connNotifications = Utils.getConnection(CONN_MAIN))
                {
                    connNotifications.Open();

                    PushNotification notification = new PushNotification();
                    notification.Title = Title;
                    notification.Message = Message;
                    // Unlike web_tuitionNotify, this payload also carries NotificationID 0.
                    notification.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                    string SQL = "SELECT * FROM DeviceTokens WHERE FatherID = @FatherID;";
                    cmdNotifications = new SqlCommand(SQL, connNotifications);
                    cmdNotifications.Parameters.Add(new SqlParameter("@FatherID", int.Parse(FatherID)));
                    readerNotifications = cmdNotifications.ExecuteReader();

                    // Counter appended to the title so each sent message is numbered. It starts at
                    // 1 and advances only when a device is actually sent to.
                    int c = 1;

                    while (readerNotifications.Read())
                    {
                        PushDevice device = new PushDevice();
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                        device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token", "");

                        // Devices whose platform string maps to PLATFORMS.UNKNOWN are skipped
                        // without consuming a number.
                        if (device.Platform != PLATFORMS.UNKNOWN)
                        {
                            // The same notification object is mutated before each send. Example:
                            // Title "Fee" with a known, an unknown and a known device yields
                            // "Fee1" and "Fee2", and the unknown device gets nothing.
                            notification.Title = Title + c++;

                            PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                        }

                    }

                    readerNotifications.Close();
                    connNotifications.Close();

                    return Utils.json(true);
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-par-0010010", response);
            }
            finally
            {
                Utils.disposeSQL(connNotifications, cmdNotifications, readerNotifications);
                Utils.disposeSQL(conn, cmd);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Removes a student's row for one activity from StudentActivityDetailsTemp, using
        /// ActivityID and StudentID from the JSON argument as SQL parameters. Missing values
        /// default to 0.
        /// </summary>
        public Stream web_unRegisterInClub(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("DELETE FROM StudentActivityDetailsTemp Where ActivityID = @ActivityID AND StudentID=@StudentID", conn);
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(args, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));

                    // ExecuteNonQuery returns the number of deleted rows. 0 means no registration
                    // matched and is returned as an error with ErrorNumber 0; any positive count,
                    // including more than one row, counts as success.
                    int ret = cmd.ExecuteNonQuery();
                    if (ret < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = ret;
                        response.Result = "Could not delete student";
                    }
                    else
                        response.Result = true;
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-adm-001004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the distinct homework subjects for one school, class and section from
        /// web_vwDailyHomeworksBlank. Subjects with MultiTeachers set are filtered by the caller's
        /// Gender and Religion codes. Given and Required come back from the query as empty literals
        /// but are not copied into the output rows.
        /// </summary>
        public Stream web_getStudentsDailyHomeworksBlank(String Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Arg);
                List<object> arr = new List<object>();
                Dictionary<string, object> obj = null;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Both CASE blocks build display names. When MultiTeachers is 1, the subject
                    // name gets a suffix chosen by TeacherIDType 1 or 2, taken from one suffix
                    // pair for religion subjects and another pair otherwise. All other rows keep
                    // the plain name. The WHERE keeps rows with both flags 0. Rows with
                    // MultiTeachers 1 are kept only when TeacherIDType fits: type 1 with Gender 1
                    // or type 2 with Gender 0, and for religion rows type 1 with Religion 3 or
                    // type 2 with Religion 1.
                    cmd = new SqlCommand(@"SELECT DISTINCT
                                            vw.ID,
                                            '' Given,
                                           '' Required,
                                            vw.ClassID,
                                            vw.ClassCode,
                                            vw.ClassAName,
                                            vw.ClassEName,
                                            vw.SectionID,
                                            vw.SectionCode,
                                            vw.SectionName,
                                            vw.SubjectID,
                                            vw.SubjectCode,
                                            vw.TeacherID,
                                            vw.TeacherCode,
                                            vw.TeacherName,
                                            vw.TeacherEName,
                                            vw.SchoolID,
                                            vw.SchoolCode,
                                            vw.SchoolName,
                                            vw.EntryDate,
                                            vw.TeacherIDType,
                                            vw.Copies, 
                                            vw.Description,
                                            Case WHEN ISNULL(vw.MultiTeachers,0) =1 THEN 
                                            Case WHEN ISNULL(vw.IsReligion,0) =1 THEN 
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectAName+' - مسيحي' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectAName+' - اسلامي' ELSE vw.SubjectAName END 
                                            ELSE
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectAName+' - ذكر' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectAName+' - انثى' ELSE vw.SubjectAName END  END 
                                            ELSE vw.SubjectAName END AS SubjectAName,
                                            Case WHEN ISNULL(vw.MultiTeachers,0) =1 THEN 
                                            Case WHEN ISNULL(vw.IsReligion,0) =1 THEN 
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectEName+' - مسيحي' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectEName+' - اسلامي' ELSE vw.SubjectEName END 
                                            ELSE
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectEName+' - ذكر' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectEName+' - انثى' ELSE vw.SubjectEName END  END 
                                            ELSE vw.SubjectEName END AS SubjectEName,
                                            vw.MultiTeachers,vw.IsReligion
                                            FROM web_vwDailyHomeworksBlank vw 
                                            
                                            WHERE vw.SchoolID= @SchoolID and vw.ClassID= @ClassID AND vw.SectionID = @SectionID AND 
                                            
                                            (--normal
                                            (vw.IsReligion = 0 AND vw.MultiTeachers = 0 ) OR 
                                            (
                                            --sport
                                            (
                                            vw.MultiTeachers = 1 and vw.IsReligion=0 AND ((vw.TeacherIDType = 1 AND @Gender = 1) OR (vw.TeacherIDType = 2 AND @Gender = 0))
                                            )
                                            OR
                                            --religion
                                            (
                                            vw.MultiTeachers = 1 and vw.IsReligion = 1 AND ((vw.TeacherIDType = 1 AND @Religion = 3) OR (vw.TeacherIDType = 2 AND @Religion = 1))
                                            )
                                            )
                                            )
                                            ORDER BY vw.SubjectID", conn);
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID", 0)));
                    // Gender defaults to 0 when missing, which selects the TeacherIDType 2 variant
                    // of shared non-religion subjects. A Gender of 1 gets only the TeacherIDType 1
                    // variant.
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(args, "Gender", 0)));
                    // Religion also defaults to 0, which matches neither 1 nor 3, so a request
                    // without it gets no shared religion subject rows. Rows with IsReligion 1 and
                    // MultiTeachers 0 fail the WHERE whatever the inputs.
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(args, "Religion", 0)));

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        obj = new Dictionary<string, object>();
                        obj["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        obj["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        obj["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        obj["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        obj["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        obj["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        obj["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        obj["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        obj["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        obj["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        obj["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName", "");
                        obj["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        obj["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        obj["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode", "");
                        obj["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        obj["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        obj["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        obj["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        obj["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        obj["EntryDate"] = jsonObj.jsonObj.getString(reader, "EntryDate", "");
                        obj["Description"] = jsonObj.jsonObj.getString(reader, "Description", "");
                        obj["Copies"] = jsonObj.jsonObj.getInt(reader, "Copies", 0);
                        obj["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType", 0);    
                        arr.Add(obj);
                    }

                    reader.Close();
                    conn.Close();
                }
                // When nothing matches, Result is an empty array.
                response.Result = arr;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005076", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

    }
}
