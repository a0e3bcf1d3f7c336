/*
 * Exposes web service operations that read and update online meeting and quiz data in the main SQL
 * Server database and return the outcome as JSON streams. Each public method first checks the
 * session, then parses its JSON argument string into a dictionary, opens a connection from the
 * CONN_MAIN setting, runs a stored procedure or parameterised SQL, and copies each result row into
 * a dictionary that goes into the Response. Any exception is routed to Utils.handleException with
 * a method-specific code, and a finally block passes the connection, command and reader to
 * Utils.disposeSQL. The notification operation hands its work to a background thread that opens
 * its own connection and pushes a message to each device token the database returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using static WCF.Service.Utils;
using GemBox.Document;
using RestSharp;
using WCF.Service.jsonObj;
using System.Threading;
using Newtonsoft.Json;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Returns the broadcast meetings that the web_Get_CoordinatorMeetingsBoradcast procedure
        /// selects for the current user and the filters in Args, one dictionary per row.
        /// </summary>
        public Stream web_Get_CoordinatorMeetingsBoradcast(string Args)
        {

            Response oResponse = new Response();
            // The session check runs before any argument parsing or database work, so an
            // unauthenticated call returns only the session error and never opens a connection.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }
            List<Object> oList = new List<Object>();
            Dictionary<String, Object> oDictionary = null;
            SqlConnection conn = null;
            SqlDataReader rd = null;
            SqlCommand cmd = null;

            try
            {
                // Args must be a JSON object; its SemesterID, ClassID, SectionID, EntryDate,
                // TeacherID, Title and SchoolID values become the procedure parameters below.
                var data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();

                    string cmdText = "web_Get_CoordinatorMeetingsBoradcast";
                    cmd = new SqlCommand(cmdText, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A CommandTimeout of 0 lets the procedure run with no time limit.
                    cmd.CommandTimeout = 0;
                    // The user ID comes from the session through Utils.getCurrentUser, not from
                    // Args, so a caller cannot choose it.
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(data, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(data, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", jsonObj.jsonObj.getString(data, "EntryDate")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(data, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(data, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID")));

                    // Each row read below becomes its own new dictionary; reusing one instance
                    // would make every list entry point at the last row.
                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        oDictionary = new Dictionary<string, object>();
                        oDictionary["ID"] = jsonObj.jsonObj.getInt(rd, "ID");
                        oDictionary["Code"] = jsonObj.jsonObj.getString(rd, "Code");
                        oDictionary["Name"] = jsonObj.jsonObj.getString(rd, "Name");
                        oDictionary["MeetingID"] = jsonObj.jsonObj.getString(rd, "MeetingID");
                        oDictionary["InternalMeetingID"] = jsonObj.jsonObj.getString(rd, "InternalMeetingID");
                        oDictionary["CheckSum"] = jsonObj.jsonObj.getString(rd, "CheckSum");
                        oDictionary["TeacherID"] = jsonObj.jsonObj.getInt(rd, "TeacherID");
                        oDictionary["TeacherName"] = jsonObj.jsonObj.getString(rd, "TeacherName");
                        oDictionary["SubjectID"] = jsonObj.jsonObj.getInt(rd, "SubjectID");
                        oDictionary["SubjectName"] = jsonObj.jsonObj.getString(rd, "SubjectName");
                        oDictionary["BroadcastURL"] = jsonObj.jsonObj.getString(rd, "BroadcastURL");
                        oDictionary["SemesterID"] = jsonObj.jsonObj.getInt(rd, "SemesterID");
                        oDictionary["Description"] = jsonObj.jsonObj.getString(rd, "Description");
                        oDictionary["ModeratorPassword"] = jsonObj.jsonObj.getString(rd, "ModeratorPassword");
                        oDictionary["AttendeePassword"] = jsonObj.jsonObj.getString(rd, "AttendeePassword");
                        oDictionary["SchoolID"] = jsonObj.jsonObj.getInt(rd, "SchoolID");
                        oDictionary["SchoolName"] = jsonObj.jsonObj.getString(rd, "SchoolName");
                        oDictionary["ClassID"] = jsonObj.jsonObj.getInt(rd, "ClassID");
                        oDictionary["ClassName"] = jsonObj.jsonObj.getString(rd, "ClassName");
                        oDictionary["SectionID"] = jsonObj.jsonObj.getInt(rd, "SectionID");
                        oDictionary["SectionName"] = jsonObj.jsonObj.getString(rd, "SectionName");
                        oDictionary["AllowAllSections"] = jsonObj.jsonObj.getBool(rd, "AllowAllSections");
                        oDictionary["SectionsName"] = jsonObj.jsonObj.getString(rd, "SectionsName");
                        oDictionary["Approved"] = jsonObj.jsonObj.getBool(rd, "Approved");
                        oDictionary["IsActive"] = jsonObj.jsonObj.getBool(rd, "IsActive");
                        oDictionary["IsRunning"] = jsonObj.jsonObj.getBool(rd, "IsRunning");
                        oDictionary["HasRecordings"] = jsonObj.jsonObj.getBool(rd, "HasRecordings");
                        oDictionary["MeetingsBroadcastSecretKey"] = jsonObj.jsonObj.getString(rd, "MeetingsBroadcastSecretKey");
                        oDictionary["StreamingServerURL"] = jsonObj.jsonObj.getString(rd, "StreamingServerURL");
                        // EndDate and EntryDate are formatted as text with day first and a 12-hour
                        // clock plus an AM/PM designator, not passed through a typed getter, so
                        // the JSON carries display strings; the designator text follows the
                        // current culture.
                        oDictionary["EndDate"] = string.Format("{0:dd/MM/yyyy hh:mm tt}", rd["EndDate"]);
                        oDictionary["EntryUser"] = jsonObj.jsonObj.getString(rd, "EntryUser");
                        oDictionary["EntryDate"] = string.Format("{0:dd/MM/yyyy hh:mm tt}", rd["EntryDate"]);
                        oDictionary["TypeID"] = jsonObj.jsonObj.getInt(rd, "TypeID");
                        oDictionary["TypeName"] = jsonObj.jsonObj.getString(rd, "TypeName");
                        oDictionary["RecordingLink"] = jsonObj.jsonObj.getString(rd, "RecordingLink");
                        // GenderID is the only integer column here read with an explicit -1
                        // argument.
                        oDictionary["GenderID"] = jsonObj.jsonObj.getInt(rd, "GenderID", -1);
                        oDictionary["ReligionID"] = jsonObj.jsonObj.getInt(rd, "ReligionID");
                        oDictionary["SectionsIDs"] = jsonObj.jsonObj.getString(rd, "SectionsIDs");
                        oDictionary["CustomStudents"] = jsonObj.jsonObj.getBool(rd, "CustomStudents");
                        oDictionary["CustomSubjectID"] = jsonObj.jsonObj.getInt(rd, "CustomSubjectID");
                        oDictionary["CustomSubjectName"] = jsonObj.jsonObj.getString(rd, "CustomSubjectName");
                        oDictionary["CustomSubjectsIDs"] = jsonObj.jsonObj.getString(rd, "CustomSubjectsIDs");
                        oDictionary["CustomSubjectsName"] = jsonObj.jsonObj.getString(rd, "CustomSubjectsName");
                        oDictionary["CustomClasses"] = jsonObj.jsonObj.getBool(rd, "CustomClasses");
                        oDictionary["ClassesIDs"] = jsonObj.jsonObj.getString(rd, "ClassesIDs");
                        oDictionary["ClassesName"] = jsonObj.jsonObj.getString(rd, "ClassesName");
                        oList.Add(oDictionary);
                    }

                    // The reader is closed before the connection so the connection is not closed
                    // while a result set is still open.
                    rd.Close();
                    conn.Close();
                }
                // Result is set only after every row has been read, so if an exception occurs the
                // response carries the handled error and no partial list.
                oResponse.Result = oList;
            }
            catch (Exception ex)
            {
                // Each method passes its own code string to handleException, which lets a reported
                // error be told apart by the operation that raised it.
                Utils.handleException(ex, "1-pts-100001", oResponse);
            }
            finally
            {
                // Runs on success and failure alike, so the command and reader created inside the
                // try are handed to disposeSQL even when reading throws.
                Utils.disposeSQL(conn, cmd, rd);
            }

            return Utils.json(oResponse);
        }

        /// <summary>
        /// Marks one MeetingsBroadcast row as having recordings and stores its recording link, both
        /// taken from Args.
        /// </summary>
        public Stream web_publishMeetingRecording(string Args)
        {
            Response oResponse = new Response();

            // 1. authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }

            SqlConnection conn = null;
            SqlDataReader rd = null;
            SqlCommand cmd = null;

            try
            {
                var data = Utils.parseObject(Args);

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();

                    // update meeting
                    cmd = new SqlCommand("UPDATE MeetingsBroadcast SET HasRecordings = 1, RecordingLink = @RecordingLink Where ID=@ID", conn);
                    // A missing ID falls back to 0 and a missing RecordingLink to an empty string,
                    // so the statement still runs.
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@RecordingLink", jsonObj.jsonObj.getString(data, "RecordingLink", "")));

                    // For this UPDATE the result is the number of rows changed; 0 means no row had
                    // that ID and is still returned as a normal result, not as an error.
                    int result = cmd.ExecuteNonQuery();
                    // A negative count is turned into an error response that carries the count as
                    // ErrorNumber and a fixed message.
                    if (result < 0)
                    {
                        oResponse.Error = true;
                        oResponse.ErrorNumber = result;
                        oResponse.Result = "Could not publish recording";
                    }
                    else
                    {
                        oResponse.Result = result;
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gmt-001001", oResponse);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rd);
            }

            return Utils.json(oResponse);
        }

        #region MeetingNotifications

        /// <summary>
        /// Starts sending the meeting notification on a new thread and returns at once; the
        /// response has no Result, so success here means only that the thread was started.
        /// </summary>
        public Stream web_sendMeetingNotification(string Args)
        {
            Response oResponse = new Response();

            // 1. authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }

            SqlConnection conn = null;
            SqlDataReader rd = null;
            SqlCommand cmd = null;
            SqlConnection connNotifications = null;
            SqlDataReader readerNotifications = null;
            SqlCommand cmdNotifications = null;

            try
            {
                // The parsed dictionary is captured by the thread's lambda and read after this
                // method has returned.
                var args = Utils.parseObject(Args);

                // This connection is opened and closed around the thread start; the thread opens
                // its own connection and does not use this one.
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();

                    try
                    {
                        // The three notification arguments are still null here;
                        // sendMeetingNotification assigns its own copies of them, so the finally
                        // block below never sees the objects the thread creates.
                        new Thread(new ThreadStart(() =>
                            sendMeetingNotification(args, connNotifications, readerNotifications, cmdNotifications)
                        )).Start();
                    }
                    catch (Exception)
                    {
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gmt-001002", oResponse);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rd);
            }

            // Because the push runs on another thread, failures during sending appear only in the
            // error log written by sendMeetingNotification, never in this response.
            return Utils.json(oResponse);
        }

        // Pushes the meeting (args: ID, Name, SchoolID, ClassID, SectionID) to the devices of its class and section.
        private void sendMeetingNotification(Dictionary<string, object> args, SqlConnection connNotifications, SqlDataReader readerNotifications, SqlCommand cmdNotifications)
        {
            try
            {
                // Any exception is caught in this method and written to the error log, because
                // nothing on the request thread could receive it.
                using (connNotifications = Utils.getConnection(CONN_MAIN))
                {
                    connNotifications.Open();

                    // One notification object is reused for every device; Title and Data stay
                    // fixed while Badge and Message are rewritten per row.
                    PushNotification notification = new PushNotification();
                    notification.Title = "New Meeting";
                    notification.Message = "A new meeting (" + jsonObj.jsonObj.getString(args, "Name") + ") has been added";
                    // Data always carries a NotificationID of 0.
                    notification.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };

                    // The web_DeviceTokensWithBadges procedure selects the target devices by
                    // school, class and section, each defaulting to 0 when absent from args.
                    cmdNotifications = new SqlCommand("web_DeviceTokensWithBadges", connNotifications);
                    cmdNotifications.CommandTimeout = 0;
                    cmdNotifications.CommandType = CommandType.StoredProcedure;
                    cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID", 0)));
                    cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID", 0)));
                    cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID", 0)));
                    readerNotifications = cmdNotifications.ExecuteReader();
                    // The message before any device suffix is kept here so that each row appends
                    // to this text rather than to the previous device's message.
                    string baseMessage = notification.Message;
                    while (readerNotifications.Read())
                    {
                        // Badge comes from each row and falls back to 0.
                        notification.Badge = jsonObj.jsonObj.getInt(readerNotifications, "Badge", 0);
                        // For a meeting named Math the text becomes "A new meeting (Math) has been
                        // added", a newline, "School: " plus SchoolName, a newline and "Class: "
                        // plus ClassName.
                        notification.Message = baseMessage + Environment.NewLine + "School: " + jsonObj.jsonObj.getString(readerNotifications, "SchoolName") +
                            Environment.NewLine + "Class: " + jsonObj.jsonObj.getString(readerNotifications, "ClassName");
                        PushDevice device = new PushDevice();
                        // The platform string from the row is mapped by PushDevice.GetPlatform,
                        // and the token identifies the single device this push is addressed to.
                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(readerNotifications, "Platform"));
                        device.Token = jsonObj.jsonObj.getString(readerNotifications, "Token");
                        // Sends happen one at a time inside the read loop, so the reader and
                        // connection stay open until the last device has been processed.
                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                    }
                    readerNotifications.Close();
                    connNotifications.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, prefixed with the method name.
                Utils.writeToErrorLog("sendMeetingNotification - " + ex.Message);
            }
            finally
            {
                // disposeSQL receives the connection, command and reader this method created,
                // including when an exception stopped the loop early.
                Utils.disposeSQL(connNotifications, cmdNotifications, readerNotifications);
            }
        }

        #endregion

        #region QuizStudents

        /// <summary>
        /// Lists the students that web_Get_QuizStudents returns for a quiz and a school, class and
        /// section, with a Checked flag on each.
        /// </summary>
        public Stream web_Get_QuizStudents(string Arg)
        {
            Response oResponse = new Response();

            Dictionary<String, Object> oDictionary = null;
            SqlConnection conn = null;
            SqlDataReader rd = null;
            SqlCommand cmd = null;

            // 1. authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }

            try
            {
                // QuizID, SchoolID, ClassID and SectionID are read from the parsed Arg and sent
                // unchanged as procedure parameters.
                var data = Utils.parseObject(Arg);
                List<object> oList = new List<object>();

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    conn.Open();

                    // Unlike the broadcast query, no CommandTimeout is set here, so the command
                    // keeps the SqlCommand default.
                    cmd = new SqlCommand("web_Get_QuizStudents", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(data, "QuizID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(data, "SectionID")));

                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        oDictionary = new Dictionary<string, object>();
                        oDictionary["StudentID"] = jsonObj.jsonObj.getInt(rd, "StudentID");
                        oDictionary["StudentCode"] = jsonObj.jsonObj.getString(rd, "StudentCode");
                        oDictionary["StudentName"] = jsonObj.jsonObj.getString(rd, "StudentName");
                        oDictionary["SchoolID"] = jsonObj.jsonObj.getInt(rd, "SchoolID");
                        oDictionary["SchoolName"] = jsonObj.jsonObj.getString(rd, "SchoolName");
                        oDictionary["ClassID"] = jsonObj.jsonObj.getInt(rd, "ClassID");
                        oDictionary["ClassName"] = jsonObj.jsonObj.getString(rd, "ClassName");
                        oDictionary["SectionID"] = jsonObj.jsonObj.getInt(rd, "SectionID");
                        oDictionary["SectionName"] = jsonObj.jsonObj.getString(rd, "SectionName");
                        // Checked is whatever boolean the procedure returns for the student.
                        oDictionary["Checked"] = jsonObj.jsonObj.getBool(rd, "Checked");
                        oList.Add(oDictionary);
                    }
                    rd.Close();

                    // Result is assigned inside the using block after the reader is closed; the
                    // connection is closed by leaving the using block.
                    oResponse.Result = oList;
                }
            }
            catch (Exception ex)
            {
                // On failure the response carries the handled error and Result stays unset.
                Utils.handleException(ex, "3-quz-002001", oResponse);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rd);
            }

            return Utils.json(oResponse);
        }

        #endregion

        /// <summary>
        /// Builds the question tree of one quiz: each question row gets a list of its choices and a
        /// list of its attachments, fetched by two further queries per question.
        /// </summary>
        public Stream web_getQuizQuestions(string Args)
        {
            Response oResponse = new Response();
            List<Object> oList = new List<Object>();
            Dictionary<Object, Object> oDictionary = null;
            SqlCommand cmd = null;
            SqlDataReader rd = null;
            SqlCommand cmdDetail = null;
            SqlDataReader rdDetails = null;
            SqlCommand cmdAttachment = null;
            SqlDataReader rdAttachment = null;
            SqlConnection conn = null;

            // 1. authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(oResponse);
                return Utils.json(oResponse);
            }

            try
            {
                var oFunctionArgs = Utils.parseObject(Args);

                using (conn = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    string strCommandText = "";
                    // When OnlyActive is true, only questions with IsActive=1 are returned;
                    // otherwise all questions of the quiz are returned.
                    if (WCF.Service.jsonObj.jsonObj.getBool(oFunctionArgs, "OnlyActive"))
                    {
                        strCommandText = "Select ID,QuizID,Question,Description,Image,EquationImage,Audio,Type,Grade,IsActive,QuizQuestionDifficultyLevelID,QuizQuestionOrderGroupID,QuizQuestionOrderNo From QuizQuestions Where QuizID=@QuizID And IsActive=1 ORDER BY QuizQuestionOrderGroupID,QuizQuestionOrderNo,ID ";
                    }
                    else
                    {
                        // Both queries sort by order group, then order number within the group,
                        // with ID as the final tie-breaker so equal positions still come back in a
                        // fixed order.
                        strCommandText = "Select ID,QuizID,Question,Description,Image,EquationImage,Audio,Type,Grade,IsActive,QuizQuestionDifficultyLevelID,QuizQuestionOrderGroupID,QuizQuestionOrderNo From QuizQuestions Where QuizID=@QuizID ORDER BY QuizQuestionOrderGroupID,QuizQuestionOrderNo,ID ";
                    }

                    // The QuizID parameter is shared by both query texts.
                    cmd = new SqlCommand();
                    cmd.Parameters.Add(new SqlParameter("@QuizID", WCF.Service.jsonObj.jsonObj.getInt(oFunctionArgs, "QuizID")));
                    cmd.Connection = conn;
                    cmd.CommandText = strCommandText;
                    string strCommandTextDetails = "";
                    string strCommandTextAttachments = "";
                    // The connection is opened only after the command is prepared, just before the
                    // outer reader starts.
                    conn.Open();
                    rd = cmd.ExecuteReader();
                    // While this outer reader is still open, the detail and attachment readers run
                    // on the same connection, which SQL Server accepts only when the connection
                    // string enables multiple active result sets.
                    while (rd.Read())
                    {
                        // Both query texts are reset for each question, and new commands are built
                        // per row, so each question ID gets its own parameter.
                        strCommandTextDetails = "";
                        strCommandTextAttachments = "";

                        oDictionary = new Dictionary<Object, Object>();
                        oDictionary["QuestionID"] = jsonObj.jsonObj.getInt(rd, "ID");
                        oDictionary["QuizID"] = jsonObj.jsonObj.getInt(rd, "QuizID");
                        oDictionary["Question"] = jsonObj.jsonObj.getString(rd, "Question");
                        oDictionary["Description"] = jsonObj.jsonObj.getString(rd, "Description");
                        oDictionary["Image"] = jsonObj.jsonObj.getString(rd, "Image");
                        oDictionary["EquationImage"] = jsonObj.jsonObj.getString(rd, "EquationImage");
                        oDictionary["Audio"] = jsonObj.jsonObj.getString(rd, "Audio");
                        oDictionary["Type"] = jsonObj.jsonObj.getInt(rd, "Type");
                        oDictionary["Grade"] = jsonObj.jsonObj.getDouble(rd, "Grade");
                        oDictionary["IsActive"] = jsonObj.jsonObj.getBool(rd, "IsActive");
                        oDictionary["QuizQuestionDifficultyLevelID"] = jsonObj.jsonObj.getInt(rd, "QuizQuestionDifficultyLevelID");
                        oDictionary["QuizQuestionOrderGroupID"] = jsonObj.jsonObj.getInt(rd, "QuizQuestionOrderGroupID");
                        oDictionary["QuizQuestionOrderNo"] = jsonObj.jsonObj.getInt(rd, "QuizQuestionOrderNo");

                        // Choices are selected by the current question's ID with no ORDER BY, so
                        // their order is whatever the server returns.
                        strCommandTextDetails = "Select ID,Choice,IsCorrect,Image,EquationImage,IsEquation,Audio from QuizQuestionDetails Where QuestionID=@ID ";
                        cmdDetail = new SqlCommand();
                        cmdDetail.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(rd, "ID")));
                        cmdDetail.Connection = conn;
                        cmdDetail.CommandText = strCommandTextDetails;
                        // A question with no details still gets an empty Choices list, never a
                        // missing key.
                        rdDetails = cmdDetail.ExecuteReader();
                        List<object> oDetailList = new List<object>();
                        Dictionary<Object, Object> oDetailDictionary = null;
                        while (rdDetails.Read())
                        {
                            oDetailDictionary = new Dictionary<Object, Object>();
                            oDetailDictionary["DetailID"] = jsonObj.jsonObj.getInt(rdDetails, "ID");
                            oDetailDictionary["Choice"] = jsonObj.jsonObj.getString(rdDetails, "Choice");
                            oDetailDictionary["Image"] = jsonObj.jsonObj.getString(rdDetails, "Image");
                            oDetailDictionary["EquationImage"] = jsonObj.jsonObj.getString(rdDetails, "EquationImage");
                            oDetailDictionary["IsCorrect"] = jsonObj.jsonObj.getBool(rdDetails, "IsCorrect");
                            oDetailDictionary["IsEquation"] = jsonObj.jsonObj.getBool(rdDetails, "IsEquation");
                            oDetailDictionary["Audio"] = jsonObj.jsonObj.getString(rdDetails, "Audio");
                            oDetailList.Add(oDetailDictionary);
                        }
                        // The detail reader must be closed before the attachment reader opens on
                        // the same connection.
                        rdDetails.Close();
                        oDictionary["Choices"] = oDetailList;

                        // Attachments are fetched the same way, keyed by the same question ID and
                        // with an empty list when there are none.
                        strCommandTextAttachments = "Select ID,Attachment,AttachmentPath from QuizQuestionAttachments Where QuestionID=@ID ";
                        cmdAttachment = new SqlCommand();
                        cmdAttachment.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(rd, "ID")));
                        cmdAttachment.Connection = conn;
                        cmdAttachment.CommandText = strCommandTextAttachments;

                        rdAttachment = cmdAttachment.ExecuteReader();
                        List<object> oAttachmentList = new List<object>();
                        Dictionary<Object, Object> oAttachmentDictionary = null;
                        while (rdAttachment.Read())
                        {
                            oAttachmentDictionary = new Dictionary<Object, Object>();
                            oAttachmentDictionary["AttachmentID"] = jsonObj.jsonObj.getInt(rdAttachment, "ID");
                            oAttachmentDictionary["Attachment"] = jsonObj.jsonObj.getString(rdAttachment, "Attachment");
                            oAttachmentDictionary["AttachmentPath"] = jsonObj.jsonObj.getString(rdAttachment, "AttachmentPath");
                            oAttachmentList.Add(oAttachmentDictionary);
                        }
                        rdAttachment.Close();
                        oDictionary["QuestionAttachments"] = oAttachmentList;

                        // The question is added only after both child lists are attached, so every
                        // entry carries Choices and QuestionAttachments keys.
                        oList.Add(oDictionary);
                    }
                    rd.Close();
                    conn.Close();
                }
                oResponse.Result = oList;
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-srv-00001", oResponse);
            }
            finally
            {
                // Disposal runs for the detail, attachment and outer objects in turn; these
                // variables hold only the last command and reader created in the loop, and the
                // connection is passed on each call.
                Utils.disposeSQL(conn, cmdDetail, rdDetails);
                Utils.disposeSQL(conn, cmdAttachment, rdAttachment);
                Utils.disposeSQL(conn, cmd, rd);
            }

            return Utils.json(oResponse);
        }

    }
}
