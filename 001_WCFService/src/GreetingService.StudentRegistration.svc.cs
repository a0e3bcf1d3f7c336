/*
 * Serves authenticated JSON endpoints for the student and parent side of a school system. They
 * write book ratings, student notes and profile changes, read registrable activities and badge
 * counts, and save and confirm a study-plan registration with push or email follow-ups. Every
 * method takes the same path: check the session with authentication.AuthenticateUser, parse the
 * Args string into a dictionary with Utils.parseObject, run parameterized SQL or a stored
 * procedure on the CONN_MAIN connection, and fill a Response that Utils.json turns into the
 * returned stream. Exceptions are caught and passed to Utils.handleException with a per-method
 * code, and Utils.disposeSQL runs in finally. The SystemParameters singleton supplies shared
 * settings such as the current year and the notification and supervisor-email options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using OfficeOpenXml;
using System.Drawing;
using System.Drawing.Printing;
using FirebaseAdmin;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using GemBox.Document;
using GemBox.Pdf;
using AdvancedStringBuilder;
using RestSharp;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Stores one rating for a rental record and returns the new row's ID in Result. The Rating
        /// value is bound as a string, and the input key RatingNotes is written to the Notes
        /// column.
        /// </summary>
        public Stream web_students_rateBook(string Args)
        {
            Response output = new Response();

            // The session check comes before any parsing or database work, so an unauthenticated
            // call returns the session-error JSON without opening a connection.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;

            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // OUTPUT INSERTED.ID makes the insert return the identity of the new row as a
                    // single value, so ExecuteScalar yields the ID without a second query.
                    comm = new SqlCommand("INSERT INTO BooksRating (RentingID,Rating,Notes,EntryDate,EntryUser) OUTPUT INSERTED.ID VALUES(@RentingID,@Rating,@Notes,@EntryDate,@EntryUser)", conn);
                    comm.Parameters.Add(new SqlParameter("@RentingID", jsonObj.jsonObj.getInt(inputObj, "RentingID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Rating", jsonObj.jsonObj.getString(inputObj, "Rating", "")));
                    comm.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(inputObj, "RatingNotes", "")));
                    // The entry timestamp and user come from Utils helpers rather than from the
                    // input, so the request body cannot supply them.
                    comm.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDateTime("")));
                    comm.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));
                    // ExecuteScalar returns the ID as an object, which is turned into text and
                    // parsed. A null scalar would throw on ToString and end in the catch below,
                    // not at the ID check.
                    int ID = int.Parse(comm.ExecuteScalar().ToString());
                    // A successful insert yields a positive identity, so any value below 1 is
                    // reported as an error, with that value copied into ErrorNumber.
                    if (ID < 1)
                    {
                        output.Error = true;
                        output.ErrorNumber = ID;
                        output.Result = "Could not rate book";
                    }
                    else
                    {
                        output.Result = ID;
                    }
                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-std-001006", output);
            }
            finally
            {
                // This runs on both the success path and after the catch, so the connection and
                // command are handed to Utils.disposeSQL even when parsing or the insert throws.
                Utils.disposeSQL(conn, comm, null);
            }

            return Utils.json(output);
        }

        /// <summary>
        /// Saves a note about a student, adds an unread badge for the addressed teacher, and then
        /// tries to record the note in a conversation. Result is the note ID whether or not the
        /// conversation step worked.
        /// </summary>
        public Stream web_students_saveStudentNote_old(string Args)
        {
            Response output = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;


            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The note row takes its Date from Utils.getSQLDateTime, not from the input.
                    // OUTPUT INSERTED.ID returns the new note's identity for the badge and
                    // conversation steps.
                    comm = new SqlCommand("INSERT INTO StudentNotes(StudentID,FatherID,TeacherID,Note,Date) OUTPUT INSERTED.ID VALUES(@StudentID,@FatherID,@TeacherID,@Note,@Date)", conn);
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(inputObj, "FatherID", 0)));
                    comm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(inputObj, "TeacherID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Note", jsonObj.jsonObj.getString(inputObj, "Note", "")));
                    comm.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime("")));
                    int ID = int.Parse(comm.ExecuteScalar().ToString());
                    // The badge and conversation steps run only when the note insert returned a
                    // positive ID; otherwise the call ends with the error fields set.
                    if (ID < 1)
                    {
                        output.Error = true;
                        output.ErrorNumber = ID;
                        output.Result = "Could not save note";
                    }
                    else
                    {
                        // The badge row links the new note ID to the teacher as an unread item
                        // (IsRead 0) flagged as a student note (IsStudentNote 1). The command
                        // variable is reassigned, so finally only sees the last command created.
                        comm = new SqlCommand("INSERT INTO TeacherBadges(TeacherID, IsStudentNote, ItemID, IsRead) VALUES(@TeacherID, 1, @ItemID, 0)", conn);
                        comm.Parameters.Add(new SqlParameter("@ItemID", ID));
                        comm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(inputObj, "TeacherID", 0)));
                        comm.ExecuteNonQuery();
                        
                        //add to conversation
                        try
                        {
                            // Calls comm_SaveConversation with ConversationID 0, the note text as
                            // the message and the note ID as NoteID. Any exception from this step
                            // is caught and dropped, so a failed conversation write still leaves
                            // the note and badge saved and the call reports success.
                            comm = new SqlCommand("comm_SaveConversation", conn);
                            comm.CommandType = CommandType.StoredProcedure;
                            comm.Parameters.Add(new SqlParameter("@ConversationID", int.Parse("0")));
                            comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                            comm.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(inputObj, "FatherID", 0)));
                            comm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(inputObj, "TeacherID", 0)));
                            comm.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(inputObj, "Note", "")));
                            // The two sender flags are always opposites, derived from FatherID.
                            // For example, FatherID 0 gives FromStudent true and FromParent false,
                            // while FatherID 7 gives FromStudent false and FromParent true.
                            comm.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getInt(inputObj, "FatherID", 0).Equals(0)));
                            comm.Parameters.Add(new SqlParameter("@FromParent", !jsonObj.jsonObj.getInt(inputObj, "FatherID", 0).Equals(0)));
                            // FromTeacher is fixed to false and MessageLimit to 2, both parsed
                            // from literal strings rather than read from the input.
                            comm.Parameters.Add(new SqlParameter("@FromTeacher", false));
                            comm.Parameters.Add(new SqlParameter("@NoteID", ID));
                            comm.Parameters.Add(new SqlParameter("@MessageLimit", int.Parse("2")));
                            comm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                            comm.ExecuteNonQuery();
                        }
                        catch(Exception)
                        {
                        }
                        //end add to conversation

                        output.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the note insert or the badge insert land here. The conversation
                // step has its own inner catch.
                Utils.handleException(ex, "1-std-001007", output);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, null);
            }

            return Utils.json(output);
        }

        /// <summary>
        /// Updates a student's profile columns by StudentID and returns, in Result, the number of
        /// rows changed rather than an ID.
        /// </summary>
        public Stream web_students_saveChildInfo(string Args)
        {
            Response output = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }

            SqlConnection conn = null;
            SqlCommand comm = null;


            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Every listed column is set on each call. Each field is read from the input
                    // with an empty string or 0 passed as the fallback, so the statement never
                    // skips a column the client left out.
                    string sql = @"update Students SET EName=@FirstNameE,EFullName=@FullNameE,NationalNo=@NationalNo,
                                     Nationality=@NationalityID,PlaceOfBirth=@PlaceOfBirthID,DOB=@DOB,EMail=@Email,Tel=@Tel,
                                     Address = @Address, Region = @Region, City = @City, Street = @Street, EmergencyTel = @EmergencyTel 
                                     WHERE ID = @ID";

                    comm = new SqlCommand(sql, conn);
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@FirstNameE", jsonObj.jsonObj.getString(inputObj, "FirstNameE", "")));
                    comm.Parameters.Add(new SqlParameter("@FullNameE", jsonObj.jsonObj.getString(inputObj, "FullNameE", "")));
                    comm.Parameters.Add(new SqlParameter("@NationalNo", jsonObj.jsonObj.getString(inputObj, "NationalNo", "")));
                    comm.Parameters.Add(new SqlParameter("@NationalityID", jsonObj.jsonObj.getInt(inputObj, "NationalityID", 0)));
                    comm.Parameters.Add(new SqlParameter("@PlaceOfBirthID", jsonObj.jsonObj.getInt(inputObj, "PlaceOfBirthID", 0)));
                    // DOB is bound as the raw input string, with no Utils date conversion like the
                    // one applied to RegistrationDate later in this class.
                    comm.Parameters.Add(new SqlParameter("@DOB", jsonObj.jsonObj.getString(inputObj, "DOB", "")));
                    comm.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(inputObj, "Email", "")));
                    comm.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(inputObj, "Tel", "")));
                    comm.Parameters.Add(new SqlParameter("@Address", jsonObj.jsonObj.getString(inputObj, "Address", "")));
                    // The Region column receives the integer from input key RegionID, while City
                    // and Street are bound as strings.
                    comm.Parameters.Add(new SqlParameter("@Region", jsonObj.jsonObj.getInt(inputObj, "RegionID", 0)));
                    comm.Parameters.Add(new SqlParameter("@City", jsonObj.jsonObj.getString(inputObj, "City", "")));
                    comm.Parameters.Add(new SqlParameter("@Street", jsonObj.jsonObj.getString(inputObj, "Street", "")));
                    comm.Parameters.Add(new SqlParameter("@EmergencyTel", jsonObj.jsonObj.getString(inputObj, "EmergencyTel", "")));

                    // For an UPDATE, ExecuteNonQuery returns the affected-row count. For example,
                    // a request with no StudentID binds ID 0, matches no row, returns 0, and sets
                    // Error with ErrorNumber 0; a matching student returns 1, which becomes
                    // Result.
                    int ID = comm.ExecuteNonQuery();
                    if (ID < 1)
                    {
                        output.Error = true;
                        output.ErrorNumber = ID;
                        output.Result = "Could not update child info";
                    }
                    else
                    {
                        output.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // This method reports its failures under the same code as the note method above.
                Utils.handleException(ex, "1-std-001007", output);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, null);
            }

            return Utils.json(output);
        }

        /// <summary>
        /// Lists the activities returned by Get_Student_RegistrationClubs for a student, school and
        /// key stage, one dictionary per row, as a list in Result.
        /// </summary>
        public Stream web_students_getRegistrationClubs(string Args)
        {
            Response output = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }
            List<object> outputObj = new List<object>();
            Dictionary<string, object> obj = null;
            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader rdr = null;

            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The system parameters are read once per call. Only CurrentYear is used here,
                    // so the year filter comes from server settings and not from the request.
                    Dictionary<string, object> sysSetting = SystemParameters.GetInstance().GetSystemParameters();

                    comm = new SqlCommand("Get_Student_RegistrationClubs", conn);
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(inputObj, "SchoolID", 0)));
                    comm.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(inputObj, "KeyStageID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Year", jsonObj.jsonObj.getInt(sysSetting, "CurrentYear", 0)));

                     
                    // Each row becomes a new dictionary added to outputObj. A procedure that
                    // returns no rows leaves Result as an empty list.
                    rdr = comm.ExecuteReader();
                    while (rdr.Read())
                    {

                        obj = new Dictionary<string, object>();
                        // The procedure's Activity* columns are exposed under the shorter keys ID,
                        // Code, Name and EName.
                        obj["ID"] = jsonObj.jsonObj.getInt(rdr, "ActivityID", 0);
                        obj["Code"] = jsonObj.jsonObj.getString(rdr, "ActivityCode", "");
                        obj["Name"] = jsonObj.jsonObj.getString(rdr, "ActivityName", "");
                        obj["EName"] = jsonObj.jsonObj.getString(rdr, "ActivityEName", "");
                        // Both date columns fall back to the string 01/01/1900 before
                        // Utils.getAppDate formats them, so a missing date still goes through the
                        // same conversion.
                        obj["ActivityDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(rdr, "ActivityDate", "01/01/1900"));
                        obj["Semester"] = jsonObj.jsonObj.getInt(rdr, "Semester", 0);

                        obj["ActivityTypeID"] = jsonObj.jsonObj.getInt(rdr, "ActivityTypeID", 0);
                        obj["ActivityTypeCode"] = jsonObj.jsonObj.getString(rdr, "ActivityTypeCode", "");
                        obj["ActivityTypeName"] = jsonObj.jsonObj.getString(rdr, "ActivityTypeName", "");

                        obj["ActivitySubTypeID"] = jsonObj.jsonObj.getInt(rdr, "ActivitySubTypeID", 0);
                        obj["ActivitySubTypeCode"] = jsonObj.jsonObj.getString(rdr, "ActivitySubTypeCode", "");
                        obj["ActivitySubTypeName"] = jsonObj.jsonObj.getString(rdr, "ActivitySubTypeName", "");
                        
                        // Amount and Period are read as floats, with 0 as the fallback.
                        obj["Amount"] = jsonObj.jsonObj.getFloat(rdr, "Amount", 0);
                        obj["Period"] = jsonObj.jsonObj.getFloat(rdr, "Period", 0);
                        obj["ToActivityDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(rdr, "ToActivityDate", "01/01/1900"));
                        obj["FromTime"] = jsonObj.jsonObj.getString(rdr, "FromTime", "");
                        obj["ToTime"] = jsonObj.jsonObj.getString(rdr, "ToTime", "");
                        obj["Place"] = jsonObj.jsonObj.getString(rdr, "Place", "");
                        obj["Lecturer"] = jsonObj.jsonObj.getString(rdr, "Lecturer", "");
                        obj["NoOfParticipant"] = jsonObj.jsonObj.getInt(rdr, "NoOfParticipant", 0); 
                        // Registration state (Posted, CanRegister, IsRegistered, Closed) and
                        // capacity (NoOfRegistered, RemainingQty) come ready-made from the
                        // procedure; this method only copies them, with false or 0 as fallbacks.
                        obj["Posted"] = jsonObj.jsonObj.getBool(rdr, "Posted", false);
                        obj["CanRegister"] = jsonObj.jsonObj.getBool(rdr, "CanRegister", false);
                        obj["ActivityStatusText"] = jsonObj.jsonObj.getString(rdr, "ActivityStatusText", "");
                        obj["NoOfRegistered"] = jsonObj.jsonObj.getInt(rdr, "NoOfRegistered", 0);
                        obj["RemainingQty"] = jsonObj.jsonObj.getInt(rdr, "RemainingQty", 0);
                        obj["IsRegistered"] = jsonObj.jsonObj.getBool(rdr, "IsRegistered", false);
                        obj["Description"] = jsonObj.jsonObj.getString(rdr, "Description", "");
                        obj["PracticeDays"] = jsonObj.jsonObj.getInt(rdr, "PracticeDays", 0);
                        obj["PracticeDaysText"] = jsonObj.jsonObj.getString(rdr, "PracticeDaysText", "");
                        obj["Closed"] = jsonObj.jsonObj.getBool(rdr, "Closed", false);
                        outputObj.Add(obj);
                    }
                    rdr.Close();
                    conn.Close();
                }
                // Result is assigned only after the reader loop finishes, so an exception during
                // reading never publishes a partial list.
                output.Result = outputObj;


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-prt-001004", output);
            }
            finally
            {
                // Unlike the write methods, this one passes its reader to Utils.disposeSQL along
                // with the connection and command.
                Utils.disposeSQL(conn, comm, rdr);
            }

            return Utils.json(output);
        }


        /// <summary>
        /// Saves a registration of a student against a study plan through
        /// Web_Save_IGStudentRegistration and returns the integer the procedure produces as its
        /// scalar result.
        /// </summary>
        public Stream web_saveIGStudentRegistration(string Arg)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }


            SqlCommand comm = null;
            SqlConnection conn = null;
            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    comm = new SqlCommand("Web_Save_IGStudentRegistration", conn);
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(inputObj, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(inputObj, "Code", "")));
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@StudyPlanID", jsonObj.jsonObj.getInt(inputObj, "StudyPlanID", 0)));
                    comm.Parameters.Add(new SqlParameter("@total", jsonObj.jsonObj.getFloat(inputObj, "total", 0)));
                    // RegistrationDate goes through Utils.getSQLDate before binding, and total is
                    // read as a float.
                    comm.Parameters.Add(new SqlParameter("@RegistrationDate", Utils.getSQLDate(jsonObj.jsonObj.getString(inputObj, "RegistrationDate", ""))));
                    // SubjectsDetails and DeletedSubjects are passed through as strings for the
                    // procedure to interpret; this method does not inspect their content.
                    comm.Parameters.Add(new SqlParameter("@SubjectsDetails", jsonObj.jsonObj.getString(inputObj, "SubjectsDetails", "")));
                    comm.Parameters.Add(new SqlParameter("@DeletedSubjects", jsonObj.jsonObj.getString(inputObj, "DeletedSubjects", "")));
                    comm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // CurrentComputer is always an empty string here, and the input key
                    // AllowDuplicate feeds the procedure parameter named AllowDuplicateName.
                    comm.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    comm.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getInt(inputObj, "AllowDuplicate", 0)));
                    // The connection is opened only after every parameter is bound, and it is
                    // closed right after the scalar is read.
                    conn.Open();
                    int id = int.Parse(comm.ExecuteScalar().ToString());
                    conn.Close();
                    // A result below 1 is treated as failure. Here Result carries the same number
                    // as ErrorNumber, where the other write methods put a message text.
                    if (id < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = id;
                        res.Result = id;
                    }
                    else
                    {
                        res.Result = id;
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-sisdef-50082", res);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, null);
            }
            return Utils.json(res);
        }


        /// <summary>
        /// Records a confirmation decision for a registration. Depending on UserType, it then sends
        /// push notifications to the student's and parent's devices or an email to a supervisor
        /// address.
        /// </summary>
        public Stream web_confirmIGStudentRegistrationByStudent(string Arg)
        {
            SqlCommand comm = null;
            SqlConnection conn = null;
            Response res = new Response();
            SqlCommand commG = null;
            SqlDataReader rdrG = null;
            SqlCommand commS = null;
            SqlDataReader rdrS = null;

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    comm = new SqlCommand("Web_confirmIGRegistrationByStudent", conn);
                    comm.CommandType = CommandType.StoredProcedure;
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(inputObj, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@ConfirmStatus", jsonObj.jsonObj.getBool(inputObj, "ConfirmStatus", false)));
                    comm.Parameters.Add(new SqlParameter("@UserType", jsonObj.jsonObj.getInt(inputObj, "UserType", 0)));
                    

                    conn.Open();
                    // ExecuteNonQuery returns the affected-row count, or -1 when the procedure
                    // reports no count, so both 0 and -1 fall into the failure branch.
                    int ID = comm.ExecuteNonQuery();
                    conn.Close();
                    if (ID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = ID;
                        res.Result = "Could not set password";
                    }
                    else
                    {
                        // Result is set to true before any notification is attempted. If a
                        // notification step then throws, the exception reaches the catch below
                        // after the confirmation has already been saved.
                        res.Result = true;
                        Dictionary<string, object> sysSetting = SystemParameters.GetInstance().GetSystemParameters();
                        

                        // UserType 1 with ConfirmStatus true takes the push branch, and UserType 2
                        // with ConfirmStatus true takes the email branch. Any other combination,
                        // including ConfirmStatus false, returns Result true and sends nothing.
                        if (jsonObj.jsonObj.getInt(inputObj, "UserType", 0) == 1 && jsonObj.jsonObj.getBool(inputObj, "ConfirmStatus", false))
                        {
                            // Push sending is also gated by the EnableIGNotifications system
                            // setting; when it is false, branch 1 does nothing further.
                            if (jsonObj.jsonObj.getBool(sysSetting, "EnableIGNotifications", false))
                            {
                                // A second connection is opened for the device lookup. The
                                // confirmation connection was already closed after
                                // ExecuteNonQuery.
                                using (SqlConnection conn2 = Utils.getConnection(CONN_MAIN))
                                {
                                    conn2.Open();
                                    // One notification object with a fixed title and message is
                                    // built once and reused for every device row.
                                    PushNotification noti = new PushNotification();
                                    noti.Title = "Confirm IG Registration";
                                    noti.Message = "Student IG Registration has been confirmed";

                                    // The join condition keeps tokens registered either to the
                                    // student's father or to the student, so devices of both
                                    // parent and student are notified.
                                    string commGstr = @"SELECT * FROM DeviceTokens DT INNER JOIN Students S ON DT.FatherID = S.FatherID OR DT.StudentID = S.ID 
														WHERE S.ID = @StudentID";

                                    commG = new SqlCommand(commGstr, conn2);
                                    commG.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                                    rdrG = commG.ExecuteReader();
                                    while (rdrG.Read())
                                    {
                                        // Every token row is written to the error log with a
                                        // Father prefix, including rows that matched through
                                        // StudentID.
                                        Utils.writeToErrorLog("Father: " + jsonObj.jsonObj.getString(rdrG, "Token", ""), null);
                                        PushDevice device = new PushDevice();
                                        // The stored Platform text is mapped through
                                        // PushDevice.GetPlatform before sending, and each row
                                        // produces one send through the default PushNotifications
                                        // instance.
                                        device.Platform = PushDevice.GetPlatform(jsonObj.jsonObj.getString(rdrG, "Platform", ""));
                                        device.Token = jsonObj.jsonObj.getString(rdrG, "Token", "");
                                        PushNotifications.GetInstance("default").SendPushNotificationToDevice(noti, device, "default");
                                    }
                                    rdrG.Close();

                                    conn2.Close();
                                }
                            }
                        }
                        else if (jsonObj.jsonObj.getInt(inputObj, "UserType", 0) == 2 && jsonObj.jsonObj.getBool(inputObj, "ConfirmStatus", false))
                        {

                            // Subject and body start empty and are filled only from the student
                            // lookup below.
                            var emailBody = "";
                            var emailSubject = "";
                            SqlConnection conn2 = null;
                            using (conn2 = Utils.getConnection(CONN_MAIN))
                            {
                                conn2.Open();
                                var commGstr = @"Select StudentEName,FatherEName,FatherEmail from web_vwStudents WHERE StudentID=@StudentID";
                                commS = new SqlCommand(commGstr, conn2);
                                commS.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(inputObj, "StudentID", 0)));
                                rdrS = commS.ExecuteReader();
                                // If the view returns several rows, the last row's names win. If
                                // it returns none, the subject and body stay empty and the email
                                // below is still sent.
                                while (rdrS.Read())
                                {
                                    var PlanName = jsonObj.jsonObj.getString(inputObj, "IGStudyPlanName", "");
                                    var StudentName = jsonObj.jsonObj.getString(rdrS, "StudentEName", "");
                                    var ParentName = jsonObj.jsonObj.getString(rdrS, "FatherEName", "");
                                    emailSubject = "Parent confirmation for IG Registration " + PlanName;
                                    // PlanName comes from the input key IGStudyPlanName, not from
                                    // the database, while student and parent names come from the
                                    // view row. The body is built as HTML with br and b tags.
                                    emailBody = "IG Registration for " + PlanName + " Has been confirmed <br/>for <b> student</b> " + StudentName + "  <b>parent</b> " + ParentName;
                                }
                            }

                            Utils.writeToErrorLog("emailBody: " + emailBody, null);
                            rdrS.Close();
                            conn2.Close();

                            // The email goes to IGSupervisorEmail from system parameters and is
                            // sent with an account whose credentials are read from the
                            // configuration keys ig_email_username and ig_email_password.
                            Utils.sendEmailWithAccount(Utils.getConfiguration("ig_email_username").ToString(), Utils.getConfiguration("ig_email_password").ToString(), jsonObj.jsonObj.getString(sysSetting, "IGSupervisorEmail", ""),
                                    emailSubject, emailBody, null, true);

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-sisdef-50082", res);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, null);
            }
            return Utils.json(res);
        }

        /// <summary>
        /// Totals a parent's badge counts over every row of Get_Parent_Badges and also keeps each
        /// row's counts keyed by StudentID. Both are returned together in Result.
        /// </summary>
        public Stream web_parents_getBadges(string Args)
        {
            Response output = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(output);
                return Utils.json(output);
            }
            Dictionary<string, object> badges = new Dictionary<string, object>();
            Dictionary<string, object> studentBadges = new Dictionary<string, object>();

            // All counters start at 0, so a parent with no rows gets all-zero totals and an empty
            // studentBadges dictionary.
            int Assignments = 0;
            int Resources = 0;
            int Notifications = 0;
            int Inbox = 0;
            int WeeklyPlans = 0;
            int DailyPlans = 0;
            int DailyHomeworks = 0;
            int StudentNotes = 0;
            int Quizzes = 0;
            int StudyPlans = 0;
            int IBRegistration = 0;

            SqlConnection conn = null;
            SqlCommand comm = null;
            try
            {
                Dictionary<string, object> inputObj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    comm = new SqlCommand("Get_Parent_Badges", conn);
                    // The parameter is added before CommandType is set; ADO.NET reads CommandType
                    // only at execution, so this order still runs the stored procedure.
                    comm.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(inputObj, "ParentID", 0)));
                    comm.CommandType = CommandType.StoredProcedure;

                    SqlDataReader rdr = comm.ExecuteReader();
                    while (rdr.Read())
                    {
                        // The totals are running sums across rows. For example, two children with
                        // Assignments 2 and 3 give badges.Assignments 5, while each child's own
                        // entry keeps 2 or 3.
                        Assignments += jsonObj.jsonObj.getInt(rdr, "Assignments", 0);
                        Resources += jsonObj.jsonObj.getInt(rdr, "Resources", 0);
                        Notifications += jsonObj.jsonObj.getInt(rdr, "Notifications", 0);
                        Inbox += jsonObj.jsonObj.getInt(rdr, "Inbox", 0);
                        WeeklyPlans += jsonObj.jsonObj.getInt(rdr, "WeeklyPlans", 0);
                        DailyPlans += jsonObj.jsonObj.getInt(rdr, "DailyPlans", 0);
                        DailyHomeworks += jsonObj.jsonObj.getInt(rdr, "DailyHomeworks", 0);
                        StudentNotes += jsonObj.jsonObj.getInt(rdr, "StudentNotes", 0);
                        Quizzes += jsonObj.jsonObj.getInt(rdr, "Quizzes", 0);
                        StudyPlans += jsonObj.jsonObj.getInt(rdr, "StudyPlans", 0);
                        IBRegistration += jsonObj.jsonObj.getInt(rdr, "IBRegistration", 0);


                        // The key is StudentID read as a string. Two rows with the same StudentID
                        // leave only the later row's counts in studentBadges, although the totals
                        // above still include both.
                        studentBadges[jsonObj.jsonObj.getString(rdr, "StudentID", "")] = new Dictionary<string, object>
                        {
                            {"Assignments", jsonObj.jsonObj.getInt(rdr, "Assignments", 0) },
                            {"Resources", jsonObj.jsonObj.getInt(rdr, "Resources", 0) },
                            {"Notifications", jsonObj.jsonObj.getInt(rdr, "Notifications", 0) },
                            {"Inbox",  jsonObj.jsonObj.getInt(rdr, "Inbox", 0) },
                            {"WeeklyPlans",  jsonObj.jsonObj.getInt(rdr, "WeeklyPlans", 0) },
                            {"DailyPlans",  jsonObj.jsonObj.getInt(rdr, "DailyPlans", 0) },
                            {"DailyHomeworks",  jsonObj.jsonObj.getInt(rdr, "DailyHomeworks", 0) },
                            {"StudentNotes",  jsonObj.jsonObj.getInt(rdr, "StudentNotes", 0) },
                            {"Quizzes",  jsonObj.jsonObj.getInt(rdr, "Quizzes", 0) },
                            {"StudyPlans",  jsonObj.jsonObj.getInt(rdr, "StudyPlans", 0) },
                            {"IBRegistration",  jsonObj.jsonObj.getInt(rdr, "IBRegistration", 0) }
                                 };
                    }
                    rdr.Close();
                    conn.Close();

                    // The totals dictionary is built after the reader is closed, from the counters
                    // accumulated in the loop.
                    badges = new Dictionary<string, object>
                    {
                        {"Assignments", Assignments},
                        {"Resources", Resources},
                        {"Notifications", Notifications },
                        {"Inbox", Inbox },
                        {"WeeklyPlans", WeeklyPlans },
                        {"DailyPlans", DailyPlans },
                        {"DailyHomeworks", DailyHomeworks },
                        {"StudentNotes", StudentNotes },
                        {"Quizzes", Quizzes },
                        {"StudyPlans", StudyPlans },
                        {"IBRegistration", IBRegistration }
                    };

                }
                // The response shape is a dictionary with badges for the totals and studentBadges
                // for the per-student counts.
                output.Result = new Dictionary<string, object>
                {
                    { "badges", badges },
                    { "studentBadges", studentBadges }
                };
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-prt-001003", output);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, null);
            }

            return Utils.json(output);
        }

    }
}
