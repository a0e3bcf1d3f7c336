/*
 * Serves JSON endpoints for a student portal: a student's homework for one day, the student's
 * teachers with or without a read flag, joining a meeting broadcast, updating a broadcast's
 * running and recording flags, and quiz questions. Each public method follows the same path. It
 * checks the session with authentication.AuthenticateUser, takes its arguments either from a JSON
 * string argument or from the "params" form field, and runs a stored procedure or query on a
 * CONN_MAIN connection it opens itself. It copies each row into a dictionary and wraps the list or
 * value in a Response, which Utils.json turns into the returned Stream. Public methods send
 * failures through Utils.handleException with a code string. The private quiz helpers instead
 * catch any exception and return null, which web_getStudentQuizQuestions turns into error -100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

using GemBox.Document;
using AdvancedStringBuilder;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Web;
using System.Web.Services;
using WCF.Service.jsonObj;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Drawing;
using System.Collections.Concurrent;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region Students

        /// <summary>
        /// Returns the homework rows posted for one student's class, section and school on one
        /// date, as a JSON list of flat dictionaries.
        /// </summary>
        public Stream web_getStudentsDailyHomeworks(string Arg)
        {
            Response response = new Response();
            // The session check runs before any parsing or database work. On failure, the response
            // carries the session error from Utils.handleSessionError and is returned at once.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            // These are declared outside the try block so the finally block can pass them to
            // Utils.disposeSQL whatever point an exception was thrown at; any that were never
            // assigned are still null there.
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            SqlCommand cmd2 = null;
            try
            {
                // Arg is parsed as a JSON object. UserID, StudentID and EntryDate are read from it
                // below, and each read names its own default (an empty string or 0) for a missing
                // key.
                Dictionary<string, object> objArg = Utils.parseObject(Arg);
                List<object> req = new List<object>();
                Dictionary<string, object> req_item = null;

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();

                    cmd2 = new SqlCommand("SELECT ISNULL(IsPortalCoordinator, 0) FROM Users WHERE ID = @UserID", con);
                    cmd2.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(objArg, "UserID", "")));
                    // ExecuteScalar returns null when no Users row matches. The ?? 0 turns that
                    // into "0", so Utils.getBool always receives a string.
                    bool isCordinator = Utils.getBool((cmd2.ExecuteScalar() ?? 0).ToString());

                    // DISTINCT removes duplicate view rows. SubjectANameText and SubjectENameText
                    // append a suffix chosen by TeacherIDType (1 or 2) only when MultiTeachers is
                    // 1: a religion-based suffix when IsReligion is 1, otherwise a gender-based
                    // one. The join keeps plain subjects for every student. For multi-teacher
                    // subjects, it pairs TeacherIDType 1 with Gender 1 or Religion 3, and type 2
                    // with Gender 0 or Religion 1. For example, a student with Gender 0 sees only
                    // the type-2 row of a multi-teacher, non-religion subject. The join compares
                    // the flags without ISNULL, so a row whose flag is NULL matches none of the
                    // branches.
                    cmd = new SqlCommand(@"SELECT DISTINCT
                                            vw.ID,
                                            vw.Given,
                                            vw.Required,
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
                                                                                    
                                            Case WHEN ISNULL(vw.MultiTeachers,0) =1 THEN 
                                            Case WHEN ISNULL(vw.IsReligion,0) =1 THEN 
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectAName+' - مسيحي' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectAName+' - اسلامي' ELSE vw.SubjectAName END 
                                            ELSE
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectAName+' - ذكر' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectAName+' - انثى' ELSE vw.SubjectAName END  END 
                                            ELSE vw.SubjectAName END AS SubjectANameText,
                                            Case WHEN ISNULL(vw.MultiTeachers,0) =1 THEN 
                                            Case WHEN ISNULL(vw.IsReligion,0) =1 THEN 
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectEName+' - مسيحي' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectEName+' - اسلامي' ELSE vw.SubjectEName END 
                                            ELSE
                                            Case WHEN ISNULL(vw.TeacherIDType,0) =1 THEN vw.SubjectEName+' - ذكر' WHEN ISNULL(vw.TeacherIDType,0) =2 THEN vw.SubjectEName+' - انثى' ELSE vw.SubjectEName END  END 
                                            ELSE vw.SubjectEName END AS SubjectENameText,

                                            vw.MultiTeachers,vw.IsReligion,vw.TeacherIDType
                                            FROM web_vwDailyHomeworks vw INNER JOIN Students s

                                            ON vw.ClassID = s.ClassID AND vw.SectionID = s.SectionID AND vw.SchoolID = s.SchoolID AND 

                                            (--normal
                                            (vw.IsReligion = 0 AND vw.MultiTeachers = 0 ) OR 
                                            (
                                            --sport
                                            (
                                            vw.MultiTeachers = 1 and vw.IsReligion=0 AND ((vw.TeacherIDType = 1 AND s.Gender = 1) OR (vw.TeacherIDType = 2 AND s.Gender = 0))
                                            )
                                            OR
                                            --religion
                                            (
                                            vw.MultiTeachers = 1 and vw.IsReligion = 1 AND ((vw.TeacherIDType = 1 AND s.Religion = 3) OR (vw.TeacherIDType = 2 AND s.Religion = 1))
                                            )
                                            )
                                            )
                                            WHERE s.ID = @StudentID and (vw.EntryDate= @EntryDate)
                                            ORDER BY vw.SubjectID", con);
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objArg, "StudentID", 0)));
                    // The client's date text goes through Utils.getSQLDate before it is bound. The
                    // query matches vw.EntryDate by equality, so only that exact date is returned.
                    // A missing EntryDate sends an empty string into the converter.
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(objArg, "EntryDate", "").ToString())));

                    dr = cmd.ExecuteReader();

                    // One dictionary is built per row with fixed keys, so every item has the same
                    // shape. Each getInt and getString call names the default it falls back to.
                    while (dr.Read())
                    {
                        req_item = new Dictionary<string, object>();
                        req_item["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        req_item["Given"] = jsonObj.jsonObj.getString(dr, "Given", "");
                        req_item["Required"] = jsonObj.jsonObj.getString(dr, "Required", "");
                        req_item["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                        req_item["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                        req_item["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                        req_item["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                        req_item["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                        req_item["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode", "");
                        req_item["SectionName"] = jsonObj.jsonObj.getString(dr, "SectionName", "");
                        req_item["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID", 0);
                        req_item["SubjectCode"] = jsonObj.jsonObj.getString(dr, "SubjectCode", "");
                        // The SubjectAName and SubjectEName keys take the computed text columns
                        // rather than the raw names. A multi-teacher subject therefore reaches the
                        // client with its suffix already attached.
                        req_item["SubjectAName"] = jsonObj.jsonObj.getString(dr, "SubjectANameText", "");
                        req_item["SubjectEName"] = jsonObj.jsonObj.getString(dr, "SubjectENameText", "");
                        req_item["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                        req_item["TeacherCode"] = jsonObj.jsonObj.getString(dr, "TeacherCode", "");
                        req_item["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                        req_item["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                        req_item["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        req_item["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode", "");
                        req_item["SchoolName"] = jsonObj.jsonObj.getString(dr, "SchoolName", "");
                        // EntryDate is read as a string and reformatted by Utils.getAppDate, the
                        // counterpart of the getSQLDate conversion used for the parameter.
                        req_item["EntryDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(dr, "EntryDate", ""));
                        req_item["TeacherIDType"] = jsonObj.jsonObj.getInt(dr, "TeacherIDType", 0);
                        // Every item gets a new, empty _additionalClasses list, so the key is
                        // always present in the JSON.
                        req_item["_additionalClasses"] = new List<object>();
                        req.Add(req_item);
                    }

                    dr.Close();
                    con.Close();
                }

                // When no homework matches, Result is an empty list rather than null.
                response.Result = req;

            }
            catch (Exception e)
            {
                // Any exception from parsing, the two queries or the row mapping ends here. The
                // response then carries the handled error instead of a partial list.
                Utils.handleException(e, "3-gen-005076", response);
            }
            finally
            {
                // cmd2 is disposed with a null connection, because the connection is disposed
                // once, together with cmd and dr, in the next call.
                Utils.disposeSQL(null, cmd2, null);
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Lists the subjects and teachers linked to one student through the
        /// web_Get_TeachersClasses stored procedure, including each teacher's live channel ID.
        /// </summary>
        public Stream web_getStudentTeachers(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlCommand cmd = null;
            SqlConnection connSql = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> objArg = Utils.parseObject(Args);
                List<object> result = new List<object>();
                Dictionary<string, object> obj = null;

                using (connSql = Utils.getConnection(CONN_MAIN))
                {
                    connSql.Open();

                    cmd = new SqlCommand("web_Get_TeachersClasses", connSql);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objArg, "StudentID", 0)));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, object>();
                        // Columns are read through the reader indexer and ToString rather than the
                        // jsonObj helpers, so a DBNull value becomes an empty string.
                        obj["SubjectName"] = reader["SubjectName"].ToString();
                        // int.Parse throws on an empty or non-numeric TeacherID. One bad row
                        // therefore aborts the whole list, and the request fails through the catch
                        // block.
                        obj["TeacherID"] = int.Parse(reader["TeacherID"].ToString());
                        obj["TeacherName"] = reader["TeacherName"].ToString();
                        obj["TeacherLiveChannelID"] = reader["TeacherLiveChannelID"].ToString();
                        result.Add(obj);
                    }

                    reader.Close();
                    connSql.Close();
                }

                // Result holds one dictionary per procedure row, in the order the procedure
                // returns them.
                res.Result = result;

            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005076", res);
            }
            finally
            {
                Utils.disposeSQL(connSql, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Same lookup as web_getStudentTeachers, but through web_Get_TeachersWithBadges. It adds
        /// English subject and teacher names and an IsRead flag per teacher.
        /// </summary>
        public Stream web_getStudentTeachersWithBadges(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> objArg = Utils.parseObject(Args);
                List<object> result = new List<object>();
                Dictionary<string, object> obj = null;

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();

                    cmd = new SqlCommand("web_Get_TeachersWithBadges", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objArg, "StudentID", 0)));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        obj = new Dictionary<string, object>();
                        // Here every column goes through the jsonObj helpers with a default, so a
                        // row with an unusable value yields "" or 0 instead of throwing. This is
                        // the main difference in failure behaviour from web_getStudentTeachers.
                        obj["SubjectName"] = jsonObj.jsonObj.getString(reader, "SubjectName", "");
                        obj["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        obj["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID", 0);
                        obj["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName", "");
                        obj["TeacherEName"] = jsonObj.jsonObj.getString(reader, "TeacherEName", "");
                        obj["TeacherLiveChannelID"] = jsonObj.jsonObj.getString(reader, "TeacherLiveChannelID", "");
                        // IsRead falls back to false, so a row without the column reads as unread.
                        obj["IsRead"] = jsonObj.jsonObj.getBool(reader, "IsRead", false);
                        result.Add(obj);
                    }

                    reader.Close();
                    con.Close();
                }

                res.Result = result;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005076", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Records a student joining a meeting broadcast. Unlike the methods above, it takes no
        /// argument: its input comes from the posted form.
        /// </summary>
        public Stream web_saveMeetingsBroadcastStudentsAttendee()
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                HttpRequest request = HttpContext.Current.Request;
                // The arguments arrive as JSON in the "params" form field. When the field is
                // absent, "{}" is parsed, so StudentID and MeetingsBroadcastID both bind 0.
                Dictionary<string, object> objArg = Utils.parseObject(jsonObj.jsonObj.getString(request.Form, "params", "{}"));

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_saveMeetingsBroadcastStudentsAttendee", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objArg, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MeetingsBroadcastID", jsonObj.jsonObj.getInt(objArg, "MeetingsBroadcastID", 0)));
                    // The acting user comes from Utils.getCurrentUser, not from the client.
                    // @CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The procedure's scalar must parse as an int. A null scalar makes ToString
                    // throw, and a non-numeric one makes int.Parse throw; both reach the catch
                    // block with code 3-gen-005070.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    con.Close();

                    // A value below 1 is treated as a refused join. For example, 0 or -2 sets
                    // Error, copies that value into ErrorNumber and puts a fixed message in
                    // Result. A positive value is returned unchanged as Result.
                    if (result < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = result;
                        res.Result = "Can't Join to the session";
                    }
                    else
                    {
                        res.Result = result;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005070", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Sets the IsRunning and HasRecordings flags of one meeting broadcast through a stored
        /// procedure. The input comes from the "params" form field, as in the join method.
        /// </summary>
        public Stream web_updateMeetingsBroadcastIsRunningOrHasRecordings()
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                HttpFileCollection hfc = HttpContext.Current.Request.Files;
                // A missing "params" field parses as "{}", so the broadcast ID binds 0 and both
                // flags bind false.
                Dictionary<string, object> objArg = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                Dictionary<string, string> data = new Dictionary<string, string>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();

                    cmd = new SqlCommand("web_updateMeetingsBroadcastIsRunningOrHasRecordings", con);
                    // The command gets 60 seconds instead of the ADO.NET default of 30 before a
                    // timeout exception is raised.
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    Dictionary<string, object> setting = SystemParameters.GetInstance().GetSystemParameters();

                    cmd.Parameters.Add(new SqlParameter("@MeetingsBroadcastID", jsonObj.jsonObj.getInt(objArg, "MeetingsBroadcastID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@IsRunning", jsonObj.jsonObj.getBool(objArg, "IsRunning", false)));
                    cmd.Parameters.Add(new SqlParameter("@HasRecordings", jsonObj.jsonObj.getBool(objArg, "HasRecordings", false)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar must parse as an int; a null or non-numeric value throws into the
                    // catch block, and Result is then not set to 1.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    con.Close();
                }

                // Result 1 marks success. It is set only when nothing in the response has been
                // flagged as an error.
                if (!res.Error)
                    res.Result = 1;

            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005070", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }

            return Utils.json(res);
        }

        #endregion

        #region Quizzes

        /// <summary>
        /// Builds the question list of one quiz for one student. One stored-procedure call returns
        /// the question rows, then three queries per question add its choices, the student's answer
        /// attachments and the question's own attachments. isTeacher adds StudentGrade and
        /// IsCorrect, which are otherwise left out. Returns null if anything throws.
        /// </summary>
        private List<object> getStudentQuizQuestions(int QuizID, int StudentID, int QuestionID, bool isTeacher, bool OnlyActive)
        {
            List<object> arr = new List<object>();
            Dictionary<object, object> rows = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            SqlConnection con = null;
            SqlCommand cmdChoices = null;
            SqlDataReader drChoices = null;
            SqlCommand cmdAttachments = null;
            SqlDataReader drAttachments = null;
            SqlCommand cmdQuestionAttachments = null;
            SqlDataReader drQuestionAttachments = null;
            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    string QueryName = "web_GetStudentQuizQuestions";
                    cmd = new SqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@QuizID", QuizID));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", StudentID));
                    cmd.Parameters.Add(new SqlParameter("@QuestionID", QuestionID));
                    // @OnlyActive is sent only when OnlyActive is true. Otherwise the parameter is
                    // omitted and the procedure's own handling applies.
                    if (OnlyActive)
                    {
                        cmd.Parameters.Add(new SqlParameter("@OnlyActive", int.Parse("1")));
                    }
                    cmd.Connection = con;
                    cmd.CommandText = QueryName;

                    string sqlChoices = "";
                    string sqlAttachments = "";
                    string sqlQuestionAttachments = "";

                    // The connection is opened only after the main command is fully configured.
                    con.Open();
                    dr = cmd.ExecuteReader();
                    // The choice and attachment readers run while dr is still open on the same
                    // connection. That requires the CONN_MAIN connection string to allow multiple
                    // active result sets; otherwise ExecuteReader throws and the method returns
                    // null.
                    while (dr.Read())
                    {
                        // Each question starts with a new dictionary, so values from one question
                        // never carry into the next.
                        sqlChoices = "";
                        rows = new Dictionary<object, object>();
                        rows["QuestionID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        rows["QuizID"] = jsonObj.jsonObj.getInt(dr, "QuizID", 0);
                        rows["Question"] = jsonObj.jsonObj.getString(dr, "Question", "");
                        rows["Description"] = jsonObj.jsonObj.getString(dr, "Description", "");
                        rows["Image"] = jsonObj.jsonObj.getString(dr, "Image", "");
                        rows["Audio"] = jsonObj.jsonObj.getString(dr, "Audio", "");
                        rows["Type"] = jsonObj.jsonObj.getInt(dr, "Type", 0);
                        rows["Grade"] = jsonObj.jsonObj.getDouble(dr, "Grade", 0);
                        // IsActive is read through the indexer and Utils.getBool, not through a
                        // jsonObj helper like the other columns.
                        rows["IsActive"] = Utils.getBool(dr["IsActive"].ToString());
                        rows["QuizQuestionDifficultyLevelID"] = jsonObj.jsonObj.getInt(dr, "QuizQuestionDifficultyLevelID", 0);
                        rows["QuizQuestionOrderGroupID"] = jsonObj.jsonObj.getInt(dr, "QuizQuestionOrderGroupID", 0);
                        rows["QuizQuestionOrderNo"] = jsonObj.jsonObj.getInt(dr, "QuizQuestionOrderNo", 0);
                        rows["CorrectionOrderField"] = jsonObj.jsonObj.getInt(dr, "CorrectionOrderField", 0);
                        rows["Answer"] = jsonObj.jsonObj.getString(dr, "Answer", "");
                        rows["ChoiceID"] = jsonObj.jsonObj.getInt(dr, "ChoiceID", 0);
                        // StudentGrade is added only for the teacher view, so the student response
                        // has no such key.
                        if (isTeacher) rows["StudentGrade"] = jsonObj.jsonObj.getDouble(dr, "StudentGrade", 0);
                        rows["TeacherAnswerNotes"] = jsonObj.jsonObj.getString(dr, "TeacherAnswerNotes", "");

                        // The question's ID from the main row is bound as @ID to fetch all of its
                        // choices.
                        sqlChoices = "Select ID,Choice,IsCorrect,Image,IsEquation,Audio from QuizQuestionDetails Where QuestionID=@ID ";

                        cmdChoices = new SqlCommand();
                        cmdChoices.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dr, "ID", 0)));
                        cmdChoices.Connection = con;
                        cmdChoices.CommandText = sqlChoices;
                        drChoices = cmdChoices.ExecuteReader();
                        List<object> arrChoices = new List<object>();
                        Dictionary<object, object> tmpQ = null;
                        while (drChoices.Read())
                        {
                            tmpQ = new Dictionary<object, object>();
                            tmpQ["DetailID"] = jsonObj.jsonObj.getInt(drChoices, "ID", 0);
                            tmpQ["Choice"] = jsonObj.jsonObj.getString(drChoices, "Choice", "");
                            tmpQ["Image"] = jsonObj.jsonObj.getString(drChoices, "Image", "");
                            // IsCorrect is added only when isTeacher is true, so the student view
                            // receives choices without the correct-answer flag.
                            if (isTeacher) tmpQ["IsCorrect"] = jsonObj.jsonObj.getBool(drChoices, "IsCorrect", false);
                            tmpQ["IsEquation"] = jsonObj.jsonObj.getBool(drChoices, "IsEquation", false);
                            // Selected always starts as false. No selection state is read from the
                            // database here.
                            tmpQ["Selected"] = false;
                            tmpQ["Audio"] = jsonObj.jsonObj.getString(drChoices, "Audio", "");
                            arrChoices.Add(tmpQ);
                        }
                        // Each nested reader is closed before the next command runs on the same
                        // connection.
                        drChoices.Close();
                        rows["Choices"] = arrChoices;

                        // Answer attachments are filtered by both question and StudentID, so they
                        // belong to this student's answer only.
                        sqlAttachments = "Select ID,Attachment,AttachmentPath from QuizQuestionAnswersAttachments Where QuestionID=@ID AND StudentID=@StudentID";

                        cmdAttachments = new SqlCommand();
                        cmdAttachments.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dr, "ID", 0)));
                        cmdAttachments.Parameters.Add(new SqlParameter("@StudentID", StudentID));
                        cmdAttachments.Connection = con;
                        cmdAttachments.CommandText = sqlAttachments;
                        drAttachments = cmdAttachments.ExecuteReader();
                        List<object> arrAttachments = new List<object>();
                        Dictionary<object, object> tmpAttachments = null;
                        while (drAttachments.Read())
                        {
                            tmpAttachments = new Dictionary<object, object>();
                            tmpAttachments["AttachmentID"] = jsonObj.jsonObj.getInt(drAttachments, "ID", 0);
                            tmpAttachments["Attachment"] = jsonObj.jsonObj.getString(drAttachments, "Attachment", "");
                            tmpAttachments["AttachmentPath"] = jsonObj.jsonObj.getString(drAttachments, "AttachmentPath", "");
                            arrAttachments.Add(tmpAttachments);
                        }
                        drAttachments.Close();
                        rows["Attachments"] = arrAttachments;

                        // Question attachments are filtered by question alone and are the same for
                        // every student.
                        sqlQuestionAttachments = "Select ID,Attachment,AttachmentPath from QuizQuestionAttachments Where QuestionID=@ID";

                        cmdQuestionAttachments = new SqlCommand();
                        cmdQuestionAttachments.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dr, "ID", 0)));
                        cmdQuestionAttachments.Connection = con;
                        cmdQuestionAttachments.CommandText = sqlQuestionAttachments;
                        drQuestionAttachments = cmdQuestionAttachments.ExecuteReader();
                        List<object> arrQuestionAttachments = new List<object>();
                        Dictionary<object, object> tmpQuestionAttachments = null;
                        while (drQuestionAttachments.Read())
                        {
                            tmpQuestionAttachments = new Dictionary<object, object>();
                            tmpQuestionAttachments["AttachmentID"] = jsonObj.jsonObj.getInt(drQuestionAttachments, "ID", 0);
                            tmpQuestionAttachments["Attachment"] = jsonObj.jsonObj.getString(drQuestionAttachments, "Attachment", "");
                            tmpQuestionAttachments["AttachmentPath"] = jsonObj.jsonObj.getString(drQuestionAttachments, "AttachmentPath", "");
                            arrQuestionAttachments.Add(tmpQuestionAttachments);
                        }
                        drQuestionAttachments.Close();
                        rows["QuestionAttachments"] = arrQuestionAttachments;

                        // A question is added only after all three nested lists are attached. An
                        // exception midway leaves no half-built question, because the whole method
                        // then returns null.
                        arr.Add(rows);
                    }
                    dr.Close();
                    con.Close();
                }
            }
            catch (Exception)
            {
                // Any exception discards the rows gathered so far and returns null. Callers must
                // treat null as failure, as web_getStudentQuizQuestions does.
                return null;
            }
            finally
            {
                // Only the last command and reader of each kind are still referenced here. Readers
                // from earlier loop passes were already closed inside the loop.
                Utils.disposeSQL(con, cmdQuestionAttachments, drQuestionAttachments);
                Utils.disposeSQL(con, cmdAttachments, drAttachments);
                Utils.disposeSQL(con, cmdChoices, drChoices);
                Utils.disposeSQL(con, cmd, dr);
            }

            return arr;
        }
        /// <summary>
        /// Returns the answer attachments one student uploaded for one question. QuestionID and
        /// StudentID are the only inputs bound to the query. The result is a one-element list whose
        /// single dictionary holds an Attachments list, or null if anything throws.
        /// </summary>
        private List<object> getStudentQuizQuestionsAttachment(int QuizID, int StudentID, int QuestionID, bool isTeacher, bool OnlyActive)
        {
            List<object> arr = new List<object>();
            Dictionary<object, object> rows = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            SqlCommand cmdAttachments = null;
            SqlDataReader drAttachments = null;
            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    string sqlAttachments = "";
                    rows = new Dictionary<object, object>();
                    sqlAttachments = "Select ID,Attachment,AttachmentPath from QuizQuestionAnswersAttachments Where QuestionID=@ID AND StudentID=@StudentID";
                    cmdAttachments = new SqlCommand();
                    cmdAttachments.Parameters.Add(new SqlParameter("@ID", QuestionID));
                    cmdAttachments.Parameters.Add(new SqlParameter("@StudentID", StudentID));
                    cmdAttachments.Connection = con;
                    cmdAttachments.CommandText = sqlAttachments;
                    // The connection opens only after the command is configured, just before the
                    // single reader runs.
                    con.Open();
                    drAttachments = cmdAttachments.ExecuteReader();
                    List<object> arrAttachments = new List<object>();
                    Dictionary<object, object> tmpAttachments = null;
                    while (drAttachments.Read())
                    {
                        tmpAttachments = new Dictionary<object, object>();
                        tmpAttachments["AttachmentID"] = jsonObj.jsonObj.getInt(drAttachments, "ID", 0);
                        tmpAttachments["Attachment"] = jsonObj.jsonObj.getString(drAttachments, "Attachment", "");
                        tmpAttachments["AttachmentPath"] = jsonObj.jsonObj.getString(drAttachments, "AttachmentPath", "");
                        arrAttachments.Add(tmpAttachments);
                    }
                    drAttachments.Close();
                    rows["Attachments"] = arrAttachments;

                    // The wrapper dictionary is added even when no attachment rows exist, so a
                    // successful call returns one item whose Attachments list is empty.
                    arr.Add(rows);
                    con.Close();
                }
            }
            catch (Exception)
            {
                // As in getStudentQuizQuestions, any failure returns null rather than an error
                // response.
                return null;
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return arr;
        }

        /// <summary>
        /// Returns a quiz's questions for the student view, built by getStudentQuizQuestions with
        /// isTeacher false.
        /// </summary>
        public Stream web_getStudentQuizQuestions(string Args)
        {
            Response res = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(res);
                return Utils.json(res);
            }
            List<object> arr = null;

            SqlConnection con = null;
            SqlDataReader dr = null;
            SqlCommand cmdAnswers = null;

            try
            {
                Dictionary<string, object> objArg = Utils.parseObject(Args);

                // isTeacher is fixed to false, so this endpoint never returns IsCorrect or
                // StudentGrade. A missing QuizID, StudentID or QuestionID binds 0, and a missing
                // OnlyActive skips the @OnlyActive parameter.
                arr = getStudentQuizQuestions(jsonObj.jsonObj.getInt(objArg, "QuizID", 0), jsonObj.jsonObj.getInt(objArg, "StudentID", 0), jsonObj.jsonObj.getInt(objArg, "QuestionID", 0), false, jsonObj.jsonObj.getBool(objArg, "OnlyActive", false));

                // A null list means the helper caught an exception. It is reported as error -100
                // with a fixed message, because the helper does not pass the exception on.
                if (arr == null)
                {
                    res.Error = true;
                    res.ErrorNumber = -100;
                    res.Result = "Could not get questions";
                }
                else
                {
                    res.Result = arr;
                }
            }
            catch (Exception e)
            {
                // Only failures outside the helper, such as parsing Args, reach this handler, with
                // code 1-quz-003001.
                Utils.handleException(e, "1-quz-003001", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmdAnswers, dr);
            }

            return Utils.json(res);
        }

        #endregion
    }
}
