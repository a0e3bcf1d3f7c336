/*
 * Provides service operations that read, save and delete daily homework records and read teacher,
 * coordinator and parent conversation data. Each method parses its args string into a dictionary
 * with Utils.parseObject and opens its own connection from CONN_MAIN. It then runs either a
 * parameterized query against a view or a stored procedure, and stores a list of per-row
 * dictionaries or an integer result in a Response. Utils.json turns that Response into the
 * returned Stream. Exceptions go to Utils.handleException with a code string. The finally block
 * hands the connection, command and reader to Utils.disposeSQL. No state is shared between calls
 * apart from the CONN_MAIN setting.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using AdvancedStringBuilder;
using System.Net.Mail;
using System.IO.Compression;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {
        /// <summary>
        /// Reads the homework rows for one class, section and school on a single calendar day and
        /// returns one dictionary per row, with the highest ID first.
        /// </summary>
        public Stream dailyHomework_getDailyHomework(string args)
        {
            Response response = new Response();

            // These are declared outside the try so the finally block can pass them to
            // Utils.disposeSQL even when an exception is thrown midway; any that were never
            // assigned are still null at that point.
            SqlConnection oSql = null;
            SqlCommand oCommand = null;
            SqlDataReader oReader = null;

            List<Object> lst = new List<Object>();
            Dictionary<string, Object> arrClass = null;

            try
            {
                // args is the raw request string; every input below is pulled from this dictionary
                // by key through the jsonObj.jsonObj helpers, so the key names must match what the
                // client sends.
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                // The connection must be opened before the command runs; the using block disposes
                // it when control leaves the block, including when an exception is thrown.
                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    // The two computed columns build a subject label. When MultiTeachers is 1, the
                    // name gets a suffix chosen by TeacherIDType, taken from the religion pair if
                    // IsReligion is 1 and from the other pair otherwise. ISNULL turns missing
                    // flags into 0, which falls through to the plain name. Example: MultiTeachers
                    // 1, IsReligion 0 and TeacherIDType 2 give SubjectAName plus the second suffix
                    // of the non-religion pair. TeacherIDType 3 or a null MultiTeachers gives the
                    // bare name.
                    oCommand = new SqlCommand(@"SELECT *,Case WHEN ISNULL(MultiTeachers,0) =1 THEN 
                                                                  Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                                              Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - اسلامي' ELSE SubjectAName END 
                                                                  ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectAName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectAName+' - انثى' ELSE SubjectAName END  END 

                                                                ELSE SubjectAName END AS SubjectANameText
                                                                ,Case WHEN ISNULL(MultiTeachers,0) =1 THEN 

                                                                Case WHEN ISNULL(IsReligion,0) =1 THEN 
	                                                                Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - مسيحي' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - اسلامي' ELSE SubjectEName END 
                                                                 ELSE Case WHEN ISNULL(TeacherIDType,0) =1 THEN SubjectEName+' - ذكر' WHEN ISNULL(TeacherIDType,0) =2 THEN SubjectEName+' - انثى' ELSE SubjectEName END  END 

                                                                ELSE SubjectEName END AS SubjectENameText FROM web_vwDailyHomeworks WHERE ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND CONVERT(DATE, EntryDate) = CONVERT(DATE, @EntryDate) ORDER BY ID DESC", oSql);

                    oCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(arrArgs, "ClassID")));
                    oCommand.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(arrArgs, "SectionID")));
                    oCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(arrArgs, "SchoolID")));
                    // EntryDate arrives as text and goes through Utils.getSQLDate; the query
                    // converts both sides to DATE, so only the calendar day is compared and rows
                    // entered at any time on that day match.
                    oCommand.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(arrArgs, "EntryDate").ToString())));

                    oReader = oCommand.ExecuteReader();

                    // Each row gets a new dictionary; reusing one instance would leave every list
                    // entry pointing at the same object holding the last row's values.
                    while (oReader.Read())
                    {
                        arrClass = new Dictionary<string, Object>();

                        arrClass["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                        arrClass["Given"] = jsonObj.jsonObj.getString(oReader, "Given");
                        arrClass["Required"] = jsonObj.jsonObj.getString(oReader, "Required");
                        arrClass["ClassID"] = jsonObj.jsonObj.getInt(oReader, "ClassID");
                        arrClass["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                        arrClass["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                        arrClass["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                        arrClass["SectionID"] = jsonObj.jsonObj.getInt(oReader, "SectionID");
                        arrClass["SectionCode"] = jsonObj.jsonObj.getString(oReader, "SectionCode");
                        arrClass["SectionName"] = jsonObj.jsonObj.getString(oReader, "SectionName");
                        arrClass["SubjectID"] = jsonObj.jsonObj.getInt(oReader, "SubjectID");
                        arrClass["SubjectCode"] = jsonObj.jsonObj.getString(oReader, "SubjectCode");
                        // The SubjectAName and SubjectEName keys are filled from the computed
                        // label columns rather than the raw subject names, so clients receive the
                        // suffixed text.
                        arrClass["SubjectAName"] = jsonObj.jsonObj.getString(oReader, "SubjectANameText");
                        arrClass["SubjectEName"] = jsonObj.jsonObj.getString(oReader, "SubjectENameText");
                        arrClass["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                        arrClass["TeacherCode"] = jsonObj.jsonObj.getString(oReader, "TeacherCode");
                        arrClass["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                        arrClass["TeacherEName"] = jsonObj.jsonObj.getString(oReader, "TeacherEName");
                        arrClass["SchoolID"] = jsonObj.jsonObj.getInt(oReader, "SchoolID");
                        arrClass["SchoolCode"] = jsonObj.jsonObj.getString(oReader, "SchoolCode");
                        arrClass["SchoolName"] = jsonObj.jsonObj.getString(oReader, "SchoolName");
                        // The dates are formatted here rather than read through the helpers; in a
                        // .NET custom format string the slash is replaced by the current culture's
                        // date separator, so the output follows the server culture.
                        arrClass["EntryDate"] = String.Format("{0:dd/MM/yyyy}", oReader["EntryDate"]);
                        arrClass["RequiredDate"] = String.Format("{0:dd/MM/yyyy}", oReader["RequiredDate"]);
                        // TeacherIDType is returned as a raw integer alongside the subject labels
                        // that the query built from it.
                        arrClass["TeacherIDType"] = jsonObj.jsonObj.getInt(oReader, "TeacherIDType");
                        // Every row gets an empty list under this key; nothing in this method
                        // fills it.
                        arrClass["_additionalClasses"] = new List<Object>();

                        lst.Add(arrClass);
                    }
                    // The reader is closed before the connection it reads from; the using block
                    // and the finally disposal still run afterwards.
                    oReader.Close();
                    oSql.Close();
                }

                // This is reached only if the whole using block finished without an exception;
                // otherwise Result holds whatever Utils.handleException writes.
                response.Result = lst;
            }
            catch (Exception ex)
            {
                // Each daily homework method passes its own code string, so the code identifies
                // which of the three operations failed.
                Utils.handleException(ex, "1-dh-001002", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            // This runs after both the success path and the catch, so the Stream is built from
            // either the rows or the error details.
            return Utils.json(response);
        }

        /// <summary>
        /// Sends one homework record to the web_Save_DailyHomework stored procedure and returns the
        /// single integer that the procedure yields.
        /// </summary>
        public Stream dailyHomework_saveDailyHomework(string args)
        {
            Response response = new Response();

            SqlConnection oSql = null;
            SqlCommand oCommand = null;
            SqlDataReader oReader = null;

            List<Object> lst = new List<Object>();
            Dictionary<string, Object> arrClass = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    // CommandType.StoredProcedure makes the command text a procedure name that
                    // receives the parameters below; without it the name would be sent as plain
                    // command text.
                    oCommand = new SqlCommand("web_Save_DailyHomework", oSql);
                    oCommand.CommandType = CommandType.StoredProcedure;

                    // The parameter names must match the procedure's declared parameters. IDs are
                    // read as integers, the texts as strings, and both dates are converted through
                    // Utils.getSQLDate.
                    oCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arrArgs, "ID")));
                    oCommand.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(arrArgs, "Given")));
                    oCommand.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(arrArgs, "Required")));
                    oCommand.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(arrArgs, "TeacherID")));
                    oCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(arrArgs, "SchoolID")));
                    oCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(arrArgs, "ClassID")));
                    oCommand.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(arrArgs, "SectionID")));
                    oCommand.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(arrArgs, "SubjectID")));
                    oCommand.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(arrArgs, "EntryDate"))));
                    oCommand.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(arrArgs, "RequiredDate"))));
                    oCommand.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(arrArgs, "TeacherIDType")));
                    // The acting user comes from Utils.getCurrentUser on the server side, not from
                    // args, so nothing in the request body supplies it.
                    oCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // ExecuteScalar returns the first column of the first row, and ToString plus
                    // Int32.Parse turn it into an int. If no row comes back, calling ToString on
                    // null throws. A non-numeric value makes Parse throw. Both cases end in the
                    // catch with code 1-dh-001003.
                    int iResult = Int32.Parse(oCommand.ExecuteScalar().ToString());

                    oSql.Close();

                    // Any value below 1 counts as failure, and the procedure's number is kept in
                    // ErrorNumber. Example: a result of -2 gives Error true, ErrorNumber -2 and
                    // the fixed message, while a result of 57 gives Result 57.
                    if (iResult < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = iResult;
                        response.Result = "Could not save daily homework";
                    }
                    else
                    {
                        response.Result = iResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001003", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one homework record by ID through a stored procedure, passing TeacherID and the
        /// server-side current user with it, and reports the integer result the same way the save
        /// method does.
        /// </summary>
        public Stream dailyHomework_deleteDailyHomework(string args)
        {
            Response response = new Response();

            SqlConnection oSql = null;
            SqlCommand oCommand = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    oCommand = new SqlCommand("garnevo_Delete_DailyHomework", oSql);
                    oCommand.CommandType = CommandType.StoredProcedure;

                    oCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arrArgs, "ID")));
                    oCommand.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(arrArgs, "TeacherID")));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // Scalar handling is the same as in the save method: a missing row or a
                    // non-numeric result throws and is reported under code 1-dh-001004.
                    int iResult = Int32.Parse(oCommand.ExecuteScalar().ToString());

                    oSql.Close();

                    if (iResult < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = iResult;
                        // Unlike the save message, this one embeds the returned number, so a
                        // result of 0 reads "Could not delete daily homework (0)".
                        response.Result = "Could not delete daily homework (" + iResult + ")";
                    }
                    else
                    {
                        response.Result = iResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-dh-001004", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        //---------------------------- Messages ------------------------------------------//
        public Stream comm_getStudentsConversationsByTeacherId(string args)
        {
            // Lists the student conversation headers for one teacher. Rows with NotifyTeacher set
            // sort first because the bit column is ordered descending, and within each group the
            // newest Date comes first.
            Response response = new Response();

            Dictionary<string, Object> conversationMaster = null;

            SqlCommand oCommand = null;
            SqlConnection oSql = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                // lst is created inside the try, so after an exception it is never assigned to
                // Result.
                List<Object> lst = new List<Object>();

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    oCommand = new SqlCommand(@"SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", oSql);

                    // The SQL parameter is named @ID but is filled from the TeacherID key of the
                    // request.
                    oCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arrArgs, "TeacherID")));

                    oReader = oCommand.ExecuteReader();

                    if (oReader.HasRows)
                    {
                        // Each header row becomes a new dictionary with a fixed set of keys; Date
                        // is turned into dd/MM/yyyy text in the same way as the homework dates.
                        while (oReader.Read())
                        {
                            conversationMaster = new Dictionary<string, Object>();

                            conversationMaster["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                            conversationMaster["ClassID"] = jsonObj.jsonObj.getInt(oReader, "ClassID");
                            conversationMaster["Avatar"] = jsonObj.jsonObj.getString(oReader, "Avatar");
                            conversationMaster["StudentName"] = jsonObj.jsonObj.getString(oReader, "StudentName");
                            conversationMaster["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                            conversationMaster["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                            conversationMaster["StudentID"] = jsonObj.jsonObj.getInt(oReader, "StudentID");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                            conversationMaster["Date"] = String.Format("{0:dd/MM/yyyy}", oReader["Date"]);
                            conversationMaster["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                            conversationMaster["UserName"] = jsonObj.jsonObj.getString(oReader, "UserName");
                            conversationMaster["Title"] = jsonObj.jsonObj.getString(oReader, "Title");

                            lst.Add(conversationMaster);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    oReader.Close();
                    oSql.Close();

                    response.Result = lst;
                }
            }
            catch (Exception exception)
            {
                // All five conversation readers in this file pass this same code string, so the
                // code alone does not show which of them failed.
                Utils.handleException(exception, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Coordinator version of the student header query. It lists the headers tied to one UserID
        /// where the view's Rights column equals '1', with the same ordering and output keys as the
        /// teacher version.
        /// </summary>
        public Stream comm_getStudentsConversationsByAdmin(string args)
        {
            Response response = new Response();

            Dictionary<string, Object> conversationMaster = null;

            SqlCommand oCommand = null;
            SqlConnection oSql = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                List<Object> lst = new List<Object>();

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    // DISTINCT drops only rows that are identical in every column the view
                    // returns; two rows for one conversation that differ in any column both
                    // remain.
                    oCommand = new SqlCommand(@"SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", oSql);

                    // UserID is read as a string, unlike the integer TeacherID used by the teacher
                    // queries.
                    oCommand.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(arrArgs, "UserID")));

                    oReader = oCommand.ExecuteReader();

                    if (oReader.HasRows)
                    {
                        while (oReader.Read())
                        {
                            conversationMaster = new Dictionary<string, Object>();

                            conversationMaster["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                            conversationMaster["ClassID"] = jsonObj.jsonObj.getInt(oReader, "ClassID");
                            conversationMaster["Avatar"] = jsonObj.jsonObj.getString(oReader, "Avatar");
                            conversationMaster["StudentName"] = jsonObj.jsonObj.getString(oReader, "StudentName");
                            conversationMaster["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                            conversationMaster["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                            conversationMaster["StudentID"] = jsonObj.jsonObj.getInt(oReader, "StudentID");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                            conversationMaster["Date"] = String.Format("{0:dd/MM/yyyy}", oReader["Date"]);
                            conversationMaster["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                            conversationMaster["UserName"] = jsonObj.jsonObj.getString(oReader, "UserName");
                            conversationMaster["Title"] = jsonObj.jsonObj.getString(oReader, "Title");

                            lst.Add(conversationMaster);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }

                    oReader.Close();
                    oSql.Close();

                    response.Result = lst;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Parent counterpart of the teacher header query. It reads the parent view for one
        /// TeacherID and returns ParentID, ParentName and four Notify flags instead of the student
        /// fields.
        /// </summary>
        public Stream comm_getParentConversationsByTeacherId(string args)
        {
            Response response = new Response();

            Dictionary<string, Object> conversationMaster = null;

            SqlCommand oCommand = null;
            SqlConnection oSql = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);
                List<Object> lst = new List<Object>();

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    oCommand = new SqlCommand(@"SELECT * FROM comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", oSql);

                    // As in the student query, the request key TeacherID feeds the SQL parameter
                    // @ID.
                    oCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arrArgs, "TeacherID")));

                    oReader = oCommand.ExecuteReader();

                    if (oReader.HasRows)
                    {
                        while (oReader.Read())
                        {
                            conversationMaster = new Dictionary<string, Object>();

                            conversationMaster["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                            conversationMaster["Avatar"] = jsonObj.jsonObj.getString(oReader, "Avatar");
                            conversationMaster["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                            // The four Notify columns are read as booleans through getBool, while
                            // IDs go through getInt and names and codes through getString.
                            conversationMaster["NotifyAdmin"] = jsonObj.jsonObj.getBool(oReader, "NotifyAdmin");
                            conversationMaster["NotifyParent"] = jsonObj.jsonObj.getBool(oReader, "NotifyParent");
                            conversationMaster["NotifyStudent"] = jsonObj.jsonObj.getBool(oReader, "NotifyStudent");
                            conversationMaster["NotifyTeacher"] = jsonObj.jsonObj.getBool(oReader, "NotifyTeacher");
                            conversationMaster["ParentID"] = jsonObj.jsonObj.getInt(oReader, "ParentID");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                            conversationMaster["Date"] = String.Format("{0:dd/MM/yyyy}", oReader["Date"]);
                            conversationMaster["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                            conversationMaster["ParentName"] = jsonObj.jsonObj.getString(oReader, "ParentName");
                            conversationMaster["UserName"] = jsonObj.jsonObj.getString(oReader, "UserName");
                            conversationMaster["Title"] = jsonObj.jsonObj.getString(oReader, "Title");

                            lst.Add(conversationMaster);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    oReader.Close();
                    oSql.Close();

                    response.Result = lst;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Coordinator counterpart for parent conversations. It uses the same UserID and Rights =
        /// '1' filter as the student coordinator query, and the same output keys as the parent
        /// teacher query.
        /// </summary>
        public Stream comm_getParentConversationsByAdmin(string args)
        {
            Response response = new Response();

            Dictionary<string, Object> conversationMaster = null;

            SqlCommand oCommand = null;
            SqlConnection oSql = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                List<Object> lst = new List<Object>();

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    // The ordering matches the other header queries: rows with NotifyTeacher set
                    // come first, then the newest Date.
                    oCommand = new SqlCommand(@"SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Parents_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", oSql);

                    oCommand.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(arrArgs, "UserID")));

                    oReader = oCommand.ExecuteReader();

                    if (oReader.HasRows)
                    {
                        while (oReader.Read())
                        {
                            conversationMaster = new Dictionary<string, Object>();

                            conversationMaster["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                            conversationMaster["Avatar"] = jsonObj.jsonObj.getString(oReader, "Avatar");
                            conversationMaster["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                            conversationMaster["NotifyAdmin"] = jsonObj.jsonObj.getBool(oReader, "NotifyAdmin");
                            conversationMaster["NotifyParent"] = jsonObj.jsonObj.getBool(oReader, "NotifyParent");
                            conversationMaster["NotifyStudent"] = jsonObj.jsonObj.getBool(oReader, "NotifyStudent");
                            conversationMaster["NotifyTeacher"] = jsonObj.jsonObj.getBool(oReader, "NotifyTeacher");
                            conversationMaster["ParentID"] = jsonObj.jsonObj.getInt(oReader, "ParentID");
                            conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                            conversationMaster["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                            conversationMaster["Date"] = String.Format("{0:dd/MM/yyyy}", oReader["Date"]);
                            conversationMaster["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                            conversationMaster["ParentName"] = jsonObj.jsonObj.getString(oReader, "ParentName");
                            conversationMaster["UserName"] = jsonObj.jsonObj.getString(oReader, "UserName");
                            conversationMaster["Title"] = jsonObj.jsonObj.getString(oReader, "Title");

                            lst.Add(conversationMaster);
                        }
                    }
                    else
                    {
                        response.Result = "-404";
                    }
                    oReader.Close();
                    oSql.Close();

                    response.Result = lst;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Reads every row of the student conversation view that shares one MasterID, with the
        /// highest ID first, and returns them with per-message counters as well as the header
        /// fields.
        /// </summary>
        public Stream comm_getStudentsConversationsThreadsByMasterId(string args)
        {
            Response response = new Response();

            Dictionary<string, Object> conversationMaster = null;

            SqlCommand oCommand = null;
            SqlConnection oSql = null;
            SqlDataReader oReader = null;

            try
            {
                Dictionary<string, Object> arrArgs = Utils.parseObject(args);

                List<Object> lst = new List<Object>();

                using (oSql = Utils.getConnection(CONN_MAIN))
                {
                    oSql.Open();

                    oCommand = new SqlCommand(@"SELECT * FROM comm_vw_Conversations_Students WHERE MasterID = @ID ORDER BY ID DESC", oSql);

                    // The request key MasterID fills the SQL parameter @ID, which is matched
                    // against the view's MasterID column.
                    oCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arrArgs, "MasterID")));

                    oReader = oCommand.ExecuteReader();

                    // There is no HasRows branch here; a MasterID with no rows leaves lst empty,
                    // so Result becomes an empty list.
                    while (oReader.Read())
                    {
                        conversationMaster = new Dictionary<string, Object>();

                        conversationMaster["ID"] = jsonObj.jsonObj.getInt(oReader, "ID");
                        conversationMaster["MasterID"] = jsonObj.jsonObj.getInt(oReader, "MasterID");
                        // MessageCount, MessageLimit and NoteID are copied as plain integers; this
                        // method does not compare the count with the limit.
                        conversationMaster["MessageCount"] = jsonObj.jsonObj.getInt(oReader, "MessageCount");
                        conversationMaster["MessageLimit"] = jsonObj.jsonObj.getInt(oReader, "MessageLimit");
                        conversationMaster["NoteID"] = jsonObj.jsonObj.getInt(oReader, "NoteID");
                        conversationMaster["Avatar"] = jsonObj.jsonObj.getString(oReader, "Avatar");
                        conversationMaster["ClassEName"] = jsonObj.jsonObj.getString(oReader, "ClassEName");
                        conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                        conversationMaster["ClassCode"] = jsonObj.jsonObj.getString(oReader, "ClassCode");
                        conversationMaster["NotifyAdmin"] = jsonObj.jsonObj.getBool(oReader, "NotifyAdmin");
                        conversationMaster["NotifyParent"] = jsonObj.jsonObj.getBool(oReader, "NotifyParent");
                        conversationMaster["NotifyStudent"] = jsonObj.jsonObj.getBool(oReader, "NotifyStudent");
                        conversationMaster["NotifyTeacher"] = jsonObj.jsonObj.getBool(oReader, "NotifyTeacher");
                        conversationMaster["StudentID"] = jsonObj.jsonObj.getInt(oReader, "StudentID");
                        conversationMaster["ClassAName"] = jsonObj.jsonObj.getString(oReader, "ClassAName");
                        conversationMaster["TeacherID"] = jsonObj.jsonObj.getInt(oReader, "TeacherID");
                        // Date is formatted in the same way as in the header queries, so thread
                        // and header dates share one text shape.
                        conversationMaster["Date"] = String.Format("{0:dd/MM/yyyy}", oReader["Date"]);
                        conversationMaster["TeacherName"] = jsonObj.jsonObj.getString(oReader, "TeacherName");
                        conversationMaster["StudentName"] = jsonObj.jsonObj.getString(oReader, "StudentName");
                        conversationMaster["UserName"] = jsonObj.jsonObj.getString(oReader, "UserName");
                        conversationMaster["Title"] = jsonObj.jsonObj.getString(oReader, "Title");

                        lst.Add(conversationMaster);
                    }
                    oReader.Close();
                    oSql.Close();

                    // Result is set inside the using block after the reader and connection are
                    // closed, so a failure while reading leaves it to Utils.handleException.
                    response.Result = lst;
                }
            }
            catch (Exception exception)
            {
                Utils.handleException(exception, "3-gen-005074", response);
            }
            finally
            {
                Utils.disposeSQL(oSql, oCommand, oReader);
            }

            return Utils.json(response);
        }
    }
}
