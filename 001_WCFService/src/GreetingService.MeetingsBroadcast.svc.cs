/*
 * Provides service operations, as part of the GreetingService class, that read and write class
 * attendance and meeting-broadcast records in the main SQL database and return each outcome as a
 * JSON stream. Each operation follows the same path: check the session, parse the JSON argument
 * (or a form field) into a dictionary, map its keys onto the parameters of a stored procedure or
 * an inline SQL statement on a CONN_MAIN connection, then fill a Response object. Read operations
 * turn each data-reader row into a dictionary and return the list as Result. Write operations read
 * a scalar or a row count and set Error, ErrorNumber and a message when it falls below the
 * accepted threshold. Exceptions go to Utils.handleException with a per-operation code, and every
 * finally block passes the connection, command and reader to Utils.disposeSQL.
 */
using System;
using System.IO;
using WCF.Service;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using System.ServiceModel.Web;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.ServiceModel.Channels;
using System.Web.Configuration;
using System.Collections.Generic;
using System.ServiceModel.Activation;
using System.ServiceModel.Dispatcher;
using System.Web.Script.Serialization;
using Google.Apis.Auth;
using Newtonsoft.Json;
using RestSharp;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using GemBox.Document;
using Google.Apis.Auth.OAuth2;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Returns the students for one scheduled class period as a list of row dictionaries read
        /// from the web_Get_SectionSubjectStudentSchedule stored procedure. The Args JSON supplies
        /// the eleven values that become its parameters.
        /// </summary>
        public System.IO.Stream getSectionSubjectStudentSchedule(string Args) {
            Response response = new Response();
            // The session check runs before any parsing or database work, so an unauthenticated
            // call returns a session-error JSON body and never opens a connection.
            if (!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            // items collects one dictionary per row and becomes Result, so a procedure that
            // returns no rows produces an empty list rather than null.
            List<Object> items = new List<Object>();
            Dictionary<string, Object> item = null;
            // The SQL objects are declared outside try so the finally block can pass them to
            // Utils.disposeSQL as they stand, including when an exception leaves some of them
            // still null.
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try {
                // Parsing happens inside try, so malformed JSON in Args ends in handleException
                // instead of escaping the operation.
                Dictionary<string, Object> record = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    String sql = "web_Get_SectionSubjectStudentSchedule";
                    cmd = new SqlCommand(sql, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SectionSubjectScheduleID", jsonObj.jsonObj.getInt(record, "SectionSubjectScheduleID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(record, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(record, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(record, "SectionID")));
                    // AbsenceDate is bound as the request's raw string, unlike PostDate in
                    // web_saveMeetingsBroadcast, which goes through Utils.getSQLDate first.
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(record, "AbsenceDate")));
                    cmd.Parameters.Add(new SqlParameter("@ClassNo", jsonObj.jsonObj.getInt(record, "ClassNo")));
                    cmd.Parameters.Add(new SqlParameter("@IsSplit", jsonObj.jsonObj.getInt(record, "IsSplit")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(record, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherTypeID", jsonObj.jsonObj.getInt(record, "TeacherTypeID")));
                    // The last two values are read with getBool, while IsSplit is read with
                    // getInt. SqlParameter infers its SQL type from the value's type, so changing
                    // which reader a key uses changes the type sent to the procedure.
                    cmd.Parameters.Add(new SqlParameter("@MultiTeachers", jsonObj.jsonObj.getBool(record, "MultiTeachers")));
                    cmd.Parameters.Add(new SqlParameter("@IsReligion", jsonObj.jsonObj.getBool(record, "IsReligion")));

                    dr = cmd.ExecuteReader();
                    // Each row gets a new dictionary, so the entries in items are independent; the
                    // keys copy the column names.
                    while (dr.Read()) {
                        item = new Dictionary<string, Object>();
                        item["ID"] = jsonObj.jsonObj.getInt(dr, "ID");
                        item["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID");
                        item["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName");
                        item["Gender"] = jsonObj.jsonObj.getInt(dr, "Gender");
                        item["GenderName"] = jsonObj.jsonObj.getString(dr, "GenderName");
                        item["ReligionID"] = jsonObj.jsonObj.getInt(dr, "ReligionID");
                        item["ReligionName"] = jsonObj.jsonObj.getString(dr, "ReligionName");
                        item["ReasonID"] = jsonObj.jsonObj.getInt(dr, "ReasonID");
                        item["ReasonName"] = jsonObj.jsonObj.getString(dr, "ReasonName");
                        item["ReasonEName"] = jsonObj.jsonObj.getString(dr, "ReasonEName");
                        item["Notes"] = jsonObj.jsonObj.getString(dr, "Notes");
                        item["Checked"] = jsonObj.jsonObj.getInt(dr, "Checked");
                        item["StdPicture"] = jsonObj.jsonObj.getString(dr, "StdPicture");
                        item["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName");
                        item["StudentEFather"] = jsonObj.jsonObj.getString(dr, "StudentEFather");
                        item["StudentEGrandFather"] = jsonObj.jsonObj.getString(dr, "StudentEGrandFather");
                        item["StudentEFamily"] = jsonObj.jsonObj.getString(dr, "StudentEFamily");
                        // DisabledSave is the only boolean column in this row mapping.
                        item["DisabledSave"] = jsonObj.jsonObj.getBool(dr, "DisabledSave");
                       
                        items.Add(item);
                    }

                    // The reader is closed before the connection, and the using block disposes the
                    // connection again on exit.
                    dr.Close();
                    conn.Close();
                }

                // Result is assigned only after the loop completes, so an exception during the
                // read skips this assignment and handleException fills the response instead.
                response.Result = items;
            } catch (Exception err) {
                Utils.handleException(err, "1-pts-100001", response);
            } finally {
               Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Saves absence marks for one class period through mob_SaveStudentsAbsence and reports the
        /// procedure's scalar result. Arg carries the period identifiers plus the per-student
        /// details as one string.
        /// </summary>
        public System.IO.Stream saveStudentsAbsence(string Arg) {
            Response response = new Response();
            if (!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try {
                Dictionary<string, Object> record = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN)) {
                    cmd = new SqlCommand("mob_SaveStudentsAbsence", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(record, "AbsenceDate")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(record, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassNo", jsonObj.jsonObj.getInt(record, "ClassNo")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(record, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(record, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(record, "SectionID")));
                    // The request key StrDetails feeds the @Details parameter, so the JSON key and
                    // the procedure parameter have different names here.
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(record, "StrDetails")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(record, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionSubjectScheduleID", jsonObj.jsonObj.getInt(record, "SectionSubjectScheduleID")));
                    cmd.Parameters.Add(new SqlParameter("@DayNo", jsonObj.jsonObj.getInt(record, "DayNo")));
                    // The acting user comes from Utils.getCurrentUser rather than from the request
                    // body. @CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The connection is opened only after all parameters are built, so a failure
                    // while reading the request values never opens it.
                    conn.Open();
                    // The first column of the first row is converted through ToString and
                    // int.Parse. If the procedure returns no row, ExecuteScalar yields null and
                    // the ToString call throws; a non-integer value makes int.Parse throw. Both
                    // cases land in the catch block.
                    int rs = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Only positive results count as success. A returned 0 or -3, for example,
                    // sets Error with ErrorNumber 0 or -3 and a fixed message, while 5 is returned
                    // as Result = 5.
                    if (rs < 1) {
                        response.Error = true;
                        response.ErrorNumber = rs;
                        response.Result = "Could not save students absence !!";
                    } else
                        response.Result = rs;
                }
            } catch (Exception err) {
                Utils.handleException(err, "3-activity-0011", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }
            
        /// <summary>
        /// Stores the LiveVideoLink string from Args in the LiveChannelID column of the Teachers
        /// row whose ID is TeacherID, using an inline parameterised UPDATE instead of a stored
        /// procedure.
        /// </summary>
        public System.IO.Stream saveLiveVideoLink(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, Object> record = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    // Parameters are matched by name, so the order of the two Add calls need not
                    // follow their order in the statement.
                    cmd = new SqlCommand("UPDATE Teachers SET LiveChannelID = @LiveVideoLink WHERE ID = @TeacherID", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(record, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@LiveVideoLink", jsonObj.jsonObj.getString(record, "LiveVideoLink")));
                    conn.Open();
                    // ExecuteNonQuery returns the number of rows updated. A TeacherID that matches
                    // no row gives 0, which passes the rs < 0 test and therefore returns the
                    // success message.
                    int rs = cmd.ExecuteNonQuery();
                    conn.Close();
                    if (rs < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rs;
                        response.Result = "Could not update link";
                    }
                    else
                        response.Result = "Link updated successfully";
                }
            }
            catch (Exception err)
            {
                Utils.handleException(err, "1-liv-0001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        //Meeting over broadcasr
        public System.IO.Stream web_saveMeetingsBroadcast()
        {

            // Unlike the other operations, this one takes no argument. It reads the current HTTP
            // request through HttpContext.Current, takes the meeting fields as JSON from the form
            // field named params, and saves them through web_Save_MeetingsBroadcast.
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;

            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;
                // When the form has no params field, the "{}" passed as the third argument is what
                // parseObject receives, which is an empty JSON object.
                Dictionary<string, Object> record = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                Dictionary<string, String> filesObj = new Dictionary<string, String>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_MeetingsBroadcast", conn);
                    // The command timeout is raised to 60 seconds for this save, above the
                    // 30-second SqlCommand default that the other operations keep.
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    Dictionary<String, Object> config = SystemParameters.GetInstance().GetSystemParameters();
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(record, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@Name", jsonObj.jsonObj.getString(record, "Name")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(record, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(record, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(record, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(record, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(record, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@AllowAllSections", jsonObj.jsonObj.getBool(record, "AllowAllSections")));
                    cmd.Parameters.Add(new SqlParameter("@CustomClasses", jsonObj.jsonObj.getBool(record, "CustomClasses")));
                    // The list-style values StrClassSectionDetails, StrDetails and
                    // StrCustomStudentsDetails arrive as single strings and are bound unchanged.
                    // DeletedItems and DeletedCustomStudents are also bound as plain strings.
                    cmd.Parameters.Add(new SqlParameter("@ClassSectionDetails", jsonObj.jsonObj.getString(record, "StrClassSectionDetails")));
                    cmd.Parameters.Add(new SqlParameter("@CustomSections", jsonObj.jsonObj.getBool(record, "CustomSections")));
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(record, "StrDetails")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(record, "DeletedItems")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(record, "SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@MeetingID", jsonObj.jsonObj.getString(record, "MeetingID")));
                    cmd.Parameters.Add(new SqlParameter("@InternalMeetingID", jsonObj.jsonObj.getString(record, "InternalMeetingID")));
                    cmd.Parameters.Add(new SqlParameter("@BroadcastURL", jsonObj.jsonObj.getString(record, "BroadcastURL")));
                    cmd.Parameters.Add(new SqlParameter("@CheckSUM", jsonObj.jsonObj.getString(record, "CheckSUM")));
                    // The moderator and attendee passwords, the secret key and the checksum are
                    // copied from the request into the procedure parameters exactly as given.
                    cmd.Parameters.Add(new SqlParameter("@ModeratorPassword", jsonObj.jsonObj.getString(record, "ModeratorPassword")));
                    cmd.Parameters.Add(new SqlParameter("@AttendeePassword", jsonObj.jsonObj.getString(record, "AttendeePassword")));
                    cmd.Parameters.Add(new SqlParameter("@StreamingServerURL", jsonObj.jsonObj.getString(record, "StreamingServerURL")));
                    cmd.Parameters.Add(new SqlParameter("@MeetingsBroadcastSecretKey", jsonObj.jsonObj.getString(record, "MeetingsBroadcastSecretKey")));
                    cmd.Parameters.Add(new SqlParameter("@TypeID", jsonObj.jsonObj.getInt(record, "TypeID")));
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(record, "UserID")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(record, "GenderID")));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(record, "ReligionID")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(record, "CustomStudents")));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(record, "StrCustomStudentsDetails")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(record, "DeletedCustomStudents")));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(record, "ScheduleToAssignInTheFuture")));
                    // PostDate is the only value converted before binding, via Utils.getSQLDate;
                    // FromTime and ToTime stay as request strings.
                    cmd.Parameters.Add(new SqlParameter("@PostDate", Utils.getSQLDate(jsonObj.jsonObj.getString(record, "PostDate"))));
                    cmd.Parameters.Add(new SqlParameter("@FromTime", jsonObj.jsonObj.getString(record, "FromTime")));
                    cmd.Parameters.Add(new SqlParameter("@ToTime", jsonObj.jsonObj.getString(record, "ToTime")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The scalar is parsed to an integer the same way as in saveStudentsAbsence,
                    // so a null or non-numeric value also ends in the catch block.
                    int rs = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();
                    // Only negative values fail here, so 0 is accepted, unlike in
                    // saveStudentsAbsence.
                    if (rs < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rs;
                        response.Result = "Failed to save meeting";
                    }
                }
                // Success is decided after the using block from the Error flag. Any non-negative
                // result, such as rs = 0 or rs = 42, is reported as Result = 1 rather than the
                // returned value, while rs = -1 keeps its error message and ErrorNumber -1.
                if (!response.Error)
                {
                    response.Result = 1;
                }
            }
            catch (Exception err)
            {
                Utils.handleException(err, "3-gen-005070", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one meeting broadcast by ID through web_Delete_MeetingBroadcast, passing the
        /// current user, and returns the procedure's integer result.
        /// </summary>
        public System.IO.Stream web_deleteMeetingBroadcast(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, Object> record = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Delete_MeetingBroadcast", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(record, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The scalar is read while the connection is open, and Close runs only after
                    // the result is inspected. An exception here skips Close and leaves the
                    // connection to the using block and disposeSQL.
                    int rs = int.Parse(cmd.ExecuteScalar().ToString());
                    // Zero counts as success and is returned as Result; only negative results are
                    // errors.
                    if (rs < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = rs;
                        response.Result = "Could not delete meeting broadcast";
                    }
                    else
                    {
                        response.Result = rs;
                    }
                    conn.Close();
                }
            }
            catch (Exception err)
            {
                Utils.handleException(err, "3-gen-005073", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists meeting broadcasts from web_Get_TeacherMeetingsBoradcast, filtered by TeacherID,
        /// SemesterID and the two entry-date values, and maps each row to a dictionary of its
        /// columns.
        /// </summary>
        public System.IO.Stream web_Get_TeacherMeetingsBoradcast(String Args) {
            Response response = new Response();
            if (!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<Object> items = new List<Object>();
            Dictionary<string, Object> item = null;
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try {
                Dictionary<string, Object> record = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    String sql = "web_Get_TeacherMeetingsBoradcast";
                    cmd = new SqlCommand(sql, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(record, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(record, "SemesterID")));
                    // Both entry-date bounds are bound as raw request strings, with no conversion.
                    cmd.Parameters.Add(new SqlParameter("@FromEntryDate", jsonObj.jsonObj.getString(record, "FromEntryDate")));
                    cmd.Parameters.Add(new SqlParameter("@ToEntryDate", jsonObj.jsonObj.getString(record, "ToEntryDate")));

                    dr = cmd.ExecuteReader();
                    while (dr.Read()) {
                        item = new Dictionary<string, Object>();
                        item["ID"] = jsonObj.jsonObj.getInt(dr, "ID");
                        item["Code"] = jsonObj.jsonObj.getString(dr, "Code");
                        item["Name"] = jsonObj.jsonObj.getString(dr, "Name");
                        item["MeetingID"] = jsonObj.jsonObj.getString(dr, "MeetingID");
                        item["InternalMeetingID"] = jsonObj.jsonObj.getString(dr, "InternalMeetingID");
                        item["CheckSum"] = jsonObj.jsonObj.getString(dr, "CheckSum");
                        item["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID");
                        item["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName");
                        item["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID");
                        item["SubjectName"] = jsonObj.jsonObj.getString(dr, "SubjectName");
                        item["BroadcastURL"] = jsonObj.jsonObj.getString(dr, "BroadcastURL");
                        item["SemesterID"] = jsonObj.jsonObj.getInt(dr, "SemesterID");
                        item["Description"] = jsonObj.jsonObj.getString(dr, "Description");
                        item["ModeratorPassword"] = jsonObj.jsonObj.getString(dr, "ModeratorPassword");
                        item["AttendeePassword"] = jsonObj.jsonObj.getString(dr, "AttendeePassword");
                        item["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID");
                        item["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID");
                        item["ClassName"] = jsonObj.jsonObj.getString(dr, "ClassName");
                        item["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID");
                        item["SectionName"] = jsonObj.jsonObj.getString(dr, "SectionName");
                        item["AllowAllSections"] = jsonObj.jsonObj.getBool(dr, "AllowAllSections");
                        item["SectionsName"] = jsonObj.jsonObj.getString(dr, "SectionsName");
                        item["Approved"] = jsonObj.jsonObj.getBool(dr, "Approved");
                        item["IsActive"] = jsonObj.jsonObj.getBool(dr, "IsActive");
                        item["IsRunning"] = jsonObj.jsonObj.getBool(dr, "IsRunning");
                        item["HasRecordings"] = jsonObj.jsonObj.getBool(dr, "HasRecordings");
                        item["MeetingsBroadcastSecretKey"] = jsonObj.jsonObj.getString(dr, "MeetingsBroadcastSecretKey");
                        item["StreamingServerURL"] = jsonObj.jsonObj.getString(dr, "StreamingServerURL");
                        // EndDate and EntryDate are formatted directly from the reader rather than
                        // through a jsonObj helper. The pattern gives day/month/year with a
                        // 12-hour clock and the current culture's AM/PM designator, so a time of
                        // 14:05 appears as 02:05 followed by the PM designator. A database NULL
                        // (DBNull) formats as an empty string.
                        item["EndDate"] = string.Format("{0:dd/MM/yyyy hh:mm tt}", dr["EndDate"]);
                        item["EntryUser"] = jsonObj.jsonObj.getString(dr, "EntryUser");
                        item["EntryDate"] = string.Format("{0:dd/MM/yyyy hh:mm tt}", dr["EntryDate"]);
                        item["TypeID"] = jsonObj.jsonObj.getInt(dr, "TypeID");
                        item["TypeName"] = jsonObj.jsonObj.getString(dr, "TypeName");
                        item["RecordingLink"] = jsonObj.jsonObj.getString(dr, "RecordingLink");
                        // GenderID is the only field read with an extra argument, -1, passed to
                        // getInt.
                        item["GenderID"] = jsonObj.jsonObj.getInt(dr, "GenderID", -1);
                        item["ReligionID"] = jsonObj.jsonObj.getInt(dr, "ReligionID");
                        item["SectionsIDs"] = jsonObj.jsonObj.getString(dr, "SectionsIDs");
                        item["CustomStudents"] = jsonObj.jsonObj.getBool(dr, "CustomStudents");
                        item["CustomSubjectID"] = jsonObj.jsonObj.getInt(dr, "CustomSubjectID");
                        item["CustomSubjectName"] = jsonObj.jsonObj.getString(dr, "CustomSubjectName");
                        item["CustomSubjectsIDs"] = jsonObj.jsonObj.getString(dr, "CustomSubjectsIDs");
                        item["CustomSubjectsName"] = jsonObj.jsonObj.getString(dr, "CustomSubjectsName");
                        item["CustomClasses"] = jsonObj.jsonObj.getBool(dr, "CustomClasses");
                        item["ClassesIDs"] = jsonObj.jsonObj.getString(dr, "ClassesIDs");
                        item["ClassesName"] = jsonObj.jsonObj.getString(dr, "ClassesName");
                        // Rows are added in the order the procedure returns them.
                        items.Add(item);
                    }

                    dr.Close();
                    conn.Close();
                }

                response.Result = items;
            } catch (Exception err) {
                Utils.handleException(err, "1-pts-100001", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Sets the IsDeleted flag of one MeetingsBroadcast row to the boolean sent in Arg, so the
        /// same call can either mark a row deleted or clear the mark. It does this with an inline
        /// UPDATE rather than through web_Delete_MeetingBroadcast.
        /// </summary>
        public System.IO.Stream web_changeDeleteMeetingBroadcast(string Arg) {
            Response response = new Response();
            if (!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try {
                Dictionary<string, Object> record = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    String sql = "UPDATE MeetingsBroadcast SET IsDeleted = @IsDeleted Where ID=@ID";
                    cmd = new SqlCommand(sql, conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(record, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@IsDeleted", jsonObj.jsonObj.getBool(record, "IsDeleted")));

                    // The result is the number of rows whose ID matched, 0 when none did, and any
                    // such count is returned as Result.
                    int rs = cmd.ExecuteNonQuery();
                    if (rs < 0) {
                        response.Error = true;
                        response.ErrorNumber = rs;
                        response.Result = "Could not delete meeting broadcast";
                    } else {
                        response.Result = rs;
                    }
                    conn.Close();
                }
            } catch (Exception err) {
                Utils.handleException(err, "3-gen-005073", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(response);
        }
    }
}
