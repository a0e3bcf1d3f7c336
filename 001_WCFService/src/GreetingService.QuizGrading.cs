/*
 * Exposes quiz and assignment grading operations as web endpoints on the shared partial service
 * class. Each endpoint first checks the session, then parses its JSON arguments into a dictionary
 * and passes the values to one or two stored procedures on the main connection. It then wraps the
 * scalar status or the read rows in a Response and serializes it with Utils.json. The scalar calls
 * share one convention: a non-positive or negative status marks failure, and the number is copied
 * into ErrorNumber. Any exception is routed through Utils.handleException with a per-endpoint
 * code, and the finally blocks hand the connection, command and reader to Utils.disposeSQL.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;


namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Saves extra-time settings for a quiz. Unlike the other endpoints, it takes its JSON from
        /// the "params" form field of the current HTTP request rather than from a method argument.
        /// </summary>
        public System.IO.Stream web_saveQuizExtraTime()
        {
            Response resp = new Response();
            // A failed session check returns the session-error JSON straight away, so no
            // connection is opened and the try/finally below never runs.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            // These are declared outside the try so the finally block can hand them to
            // Utils.disposeSQL even when an exception is thrown part way through.
            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                var httpRequest = System.Web.HttpContext.Current.Request;
                var files = httpRequest.Files;

                // If the form has no "params" field, the text "{}" is parsed instead, so every
                // lookup below falls back to its own default.
                Dictionary<string, object> jsonData = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));

                // The using block disposes the connection on leaving, including when ExecuteScalar
                // throws before the explicit Close is reached.
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_Save_QuizExtraTime", con);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // A missing ID reaches the procedure as 0, and missing times are sent as
                    // "00:00".
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@OriginalFromTime", jsonObj.jsonObj.getString(jsonData, "OriginalFromTime", "00:00")));
                    cmd.Parameters.Add(new SqlParameter("@OriginalToTime", jsonObj.jsonObj.getString(jsonData, "OriginalToTime", "00:00")));


                    cmd.Parameters.Add(new SqlParameter("@QuizExtraTimeNotes", jsonObj.jsonObj.getString(jsonData, "QuizExtraTimeNotes", "")));

                    
                    // The per-student extra-time details travel as one string, which is passed
                    // through unchanged for the procedure to interpret.
                    cmd.Parameters.Add(new SqlParameter("@StrExtraTimeStudentsDetails", jsonObj.jsonObj.getString(jsonData, "StrExtraTimeStudentsDetails", "")));


                    // Every write endpoint in this class stamps the call with
                    // Utils.getCurrentUser() and an empty computer name.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar is converted through its string form. A null result makes
                    // ToString throw, and a value that is not an integer makes int.Parse throw;
                    // both end in the catch below.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    // Here zero also counts as failure. For example, a returned 0 gives Error
                    // true, ErrorNumber 0 and the text message, while a returned 12 becomes Result
                    // 12.
                    if (res < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not save Quiz Extra Time";
                    }
                    else
                    {
                        resp.Result = res;
                    }
                    con.Close();

                }

            }
            catch (Exception ex)
            {
                // handleException receives this code and the response, so the caller still gets a
                // JSON Response rather than a fault.
                Utils.handleException(ex, "3-quz-001001", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }

        /// <summary>
        /// Updates the mark status of a quiz's student entries in one call. The caller-built
        /// StrDetails string carries the per-student data.
        /// </summary>
        public System.IO.Stream web_updateStudentQuizzesMarksStatus(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {

                Dictionary<string, object> jsonData = Utils.parseObject(Arg);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_updateStudentQuizzesMarksStatus", con);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // QuizID falls back to 0 when it is absent from the JSON.
                    cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "QuizID", 0)));

                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(jsonData, "StrDetails", "")));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // This uses the same string-then-parse conversion as the other scalar calls,
                    // so a null or non-numeric result goes to the catch block.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    // As in the extra-time save, any result below 1, including 0, is reported as
                    // an error together with the returned number.
                    if (res < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not update student quizzes mark status";
                    }
                    else
                    {
                        resp.Result = res;
                    }
                    con.Close();

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-001111", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
        /// <summary>
        /// Changes one aspect of a quiz's state. When the stored Status is 0 after the update, it
        /// also runs the answer calculation for the whole quiz on the same open connection.
        /// </summary>
        public System.IO.Stream web_updateQuizStatus(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Arg);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    // The command created here is replaced on the next line before it is used.
                    cmd = new SqlCommand();
                    cmd = new SqlCommand("web_updateQuizStatus", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    // The value of @Type is chosen from which keys are present in the JSON: Status
                    // gives 1, PublishMark 2, PublishAnswers 3 and Cancelled 4. Whether a key is
                    // present is tested, not its value.
                    if (jsonData.ContainsKey("Status"))
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", 1));
                    }
                    if (jsonData.ContainsKey("PublishMark"))
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", 2));
                    }
                    if (jsonData.ContainsKey("PublishAnswers"))
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", 3));
                    }
                    if (jsonData.ContainsKey("Cancelled"))
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", 4));
                    }


                    // All five value parameters are always sent. Absent keys fall back to 0 or
                    // false, so the procedure receives a complete set whichever @Type was chosen.
                    cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(jsonData, "Status", 0)));
                    cmd.Parameters.Add(new SqlParameter("@PublishMark", jsonObj.jsonObj.getBool(jsonData, "PublishMark", false)));
                    cmd.Parameters.Add(new SqlParameter("@PublishAnswers", jsonObj.jsonObj.getBool(jsonData, "PublishAnswers", false)));
                    cmd.Parameters.Add(new SqlParameter("@Cancelled", jsonObj.jsonObj.getInt(jsonData, "Cancelled", 0)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The update result decides whether the second procedure runs at all. Below 1,
                    // the error is recorded and no calculation happens.
                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    if (res < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not update status";
                    }
                    else
                    {
                        // Because Status defaults to 0, a request without a Status key also
                        // triggers the calculation. For example, {ID:7, PublishMark:true} sends
                        // @Type 2 and @Status 0, and on success runs web_Calc_QuizAnswer for quiz
                        // 7.
                        if (jsonObj.jsonObj.getInt(jsonData, "Status", 0) == 0)
                        {
                            // Not open for submission, calculate the quiz answers
                            cmd = new SqlCommand("web_Calc_QuizAnswer", con);
                            // The calculation reuses the still-open connection, and cmd now points
                            // at the new command. The finally block therefore disposes this second
                            // command.
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                            // StudentID 0 is passed as a literal, so the calculation is requested
                            // for the quiz as a whole rather than for a single student.
                            cmd.Parameters.Add(new SqlParameter("@StudentID", int.Parse("0")));
                            cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                            cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                            res = int.Parse(cmd.ExecuteScalar().ToString());
                            // For the calculation only negative results are failures, so a
                            // returned 0 becomes Result 0.
                            if (res < 0)
                            {
                                resp.Error = true;
                                resp.ErrorNumber = res;
                                resp.Result = "Could not delete quiz";
                            }
                            else
                            {
                                resp.Result = res;
                            }

                        }
                        else
                        {
                            // When Status is nonzero, the update's own result is returned and no
                            // calculation is run.
                            resp.Result = res;
                        }


                    }
                    con.Close();

                }
                
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005069", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }

        /// <summary>
        /// Deletes a quiz by ID. It refuses the request before touching the connection when
        /// QuizHasSubmissions reports that the quiz has submissions.
        /// </summary>
        public System.IO.Stream web_deleteQuiz(string Args)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Args);

                // The submission check runs first with the same ID, defaulting to 0. Its failure
                // response uses ErrorNumber -1 and returns early from inside the try, so the
                // finally block still runs.
                if (QuizHasSubmissions(jsonObj.jsonObj.getInt(jsonData, "ID", 0)))
                {
                    resp.Error = true;
                    resp.ErrorNumber = -1;
                    resp.Result = "This quiz has submissions and cannot be deleted";
                    return Utils.json(resp);

                }
               
                // This method adds its parameters first and opens the connection just before
                // executing, unlike the endpoints above that open it first.
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Delete_Quiz", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                    

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    con.Open();

                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    con.Close();
                    // Only negative results are failures here, so a procedure result of 0 is
                    // returned as a successful Result 0.
                    if (res < 0)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not delete quiz";
                    }
                    else
                    {
                        resp.Result = res;
                    }


                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-001001", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }

        /// <summary>
        /// Recalculates a quiz's marks in the grade book, but only when the request's Status is 0
        /// or absent.
        /// </summary>
        public System.IO.Stream web_quizCalculateInGradeBook(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Arg);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    // This placeholder command is only replaced when the Status branch runs.
                    // Otherwise it is what the finally block receives for disposal.
                    cmd = new SqlCommand();


                    // With a nonzero Status no procedure runs, and the Response goes back without
                    // this method setting Result or Error.
                    if (jsonObj.jsonObj.getInt(jsonData, "Status", 0) == 0)
                    {
                        // Not open for submission, recalculate the quiz marks in the grade book
                        cmd = new SqlCommand("web_ReCalculateStudentMarkInGradeBook", con);
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                        // IncludeInGradeBook defaults to false when missing, and is passed as a
                        // boolean parameter.
                        cmd.Parameters.Add(new SqlParameter("@IncludeInGradeBook", jsonObj.jsonObj.getBool(jsonData, "IncludeInGradeBook", false)));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                        int res = int.Parse(cmd.ExecuteScalar().ToString());
                        // Negative results are errors, while 0 and above are returned as the
                        // Result.
                        if (res < 0)
                        {
                            resp.Error = true;
                            resp.ErrorNumber = res;
                            resp.Result = "Could not calculate quiz";
                        }
                        else
                        {
                            resp.Result = res;
                        }

                    }



                    con.Close();

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-008878", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }

        public System.IO.Stream web_assignmentCalculateInGradeBook(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Arg);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand();


                    // The procedure runs only when Status is 0 or missing. Any other value leaves
                    // the response untouched apart from its defaults.
                    if (jsonObj.jsonObj.getInt(jsonData, "Status", 0) == 0)
                    {
                        // Not open for submission, recalculate the assignment marks in the grade book
                        cmd = new SqlCommand("web_ReCalculateStudentMarkInGradeBook_Assignment", con);
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        // The JSON key is still "ID", and it is mapped to the procedure's
                        // @AssignmentID.
                        cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(jsonData, "ID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@IncludeInGradeBook", jsonObj.jsonObj.getBool(jsonData, "IncludeInGradeBook", false)));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                        int res = int.Parse(cmd.ExecuteScalar().ToString());
                        // The failure message and the handleException code below are the same as
                        // in the quiz version. The procedure name is the only way to tell the two
                        // apart in a response.
                        if (res < 0)
                        {
                            resp.Error = true;
                            resp.ErrorNumber = res;
                            resp.Result = "Could not calculate quiz";
                        }
                        else
                        {
                            resp.Result = res;
                        }

                    }



                    con.Close();

                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-008878", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
        

        /// <summary>
        /// Lists the students' quiz submissions for one quiz. It reads every row the procedure
        /// returns into a dictionary, and the resulting list becomes the Result.
        /// </summary>
        public System.IO.Stream web_GetStudents_SubmitQuizzes(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            // dLine is reassigned to a fresh dictionary for each row, so each list entry is a
            // separate object.
            Dictionary<string, object> dLine = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Arg);
                List<object> arrResp = new List<object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_GetStudents_SubmitQuizzes", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "QuizID", 0)));
                 
                    // No scalar status is checked here. An empty result set simply yields an empty
                    // list as the Result.
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dLine = new Dictionary<string, object>();
                        // Each field read goes through jsonObj.getInt/getString/getFloat/getBool
                        // with a default, which is used when that column's value cannot be read.
                        dLine["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dLine["StudentID"] = jsonObj.jsonObj.getInt(reader, "StudentID", 0);
                        dLine["StudentCode"] = jsonObj.jsonObj.getString(reader, "StudentCode", "");
                        dLine["StudentName"] = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        dLine["StudentEName"] = jsonObj.jsonObj.getString(reader, "StudentEName", "");
                        dLine["StudentEFamily"] = jsonObj.jsonObj.getString(reader, "StudentEFamily", "");
                        dLine["StdPicture"] = jsonObj.jsonObj.getString(reader, "StdPicture", "");
                        // Both dates are formatted day-first with a 24-hour time to the minute.
                        // The output key "Date" is filled from the LastUploadDate column.
                        dLine["StartDate"] = string.Format("{0:dd/MM/yyyy HH:mm}", reader["StartDate"]);
                        dLine["Date"] = string.Format("{0:dd/MM/yyyy HH:mm}", reader["LastUploadDate"]);
                        dLine["Grade"] = jsonObj.jsonObj.getFloat(reader, "Grade", 0);
                        // The Total column is exposed under the key "_total", so clients and this
                        // code must agree on that renamed key.
                        dLine["_total"] = jsonObj.jsonObj.getInt(reader, "Total", 0);
                        dLine["NoOfAttachments"] = jsonObj.jsonObj.getInt(reader, "NoOfAttachments", 0);
                        dLine["HasExtraTime"] = jsonObj.jsonObj.getBool(reader, "HasExtraTime", false);
                        dLine["PublishMarkForStudents"] = jsonObj.jsonObj.getBool(reader, "PublishMarkForStudents", false);

                        dLine["PublishAnswersForStudents"] = jsonObj.jsonObj.getBool(reader, "PublishAnswersForStudents", false);





                        arrResp.Add(dLine);

                    }
                    // The reader is closed before the Result is set. The connection itself is
                    // closed when the using block disposes it, as there is no explicit Close here.
                    reader.Close();
                    resp.Result = arrResp;

                   

                   

                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-002001", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
        /// <summary>
        /// Returns the questions and answers of one quiz for one student by delegating to
        /// getStudentQuizQuestions. This method opens no connection of its own.
        /// </summary>
        public System.IO.Stream web_getQuizQuestionsAndAnswers(string Args)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            List<object> dResult = null;

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Args);
                // The QuizID and StudentID values from the JSON default to 0, and the remaining
                // three arguments are fixed literals.
                dResult = getStudentQuizQuestions(jsonObj.jsonObj.getInt(jsonData, "QuizID", 0), jsonObj.jsonObj.getInt(jsonData, "StudentID", 0), 0,true,false);

                // A null list from the helper is reported with ErrorNumber -100. Any non-null
                // list, including an empty one, becomes the Result.
                if (dResult == null)
                {
                    resp.Error = true;
                    resp.ErrorNumber = -100;
                    resp.Result = "Could not get questions";
                }
                else
                    resp.Result = dResult;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-002002", resp);
            }
            finally
            {
                // The connection, command and reader are never assigned in this method, so they
                // reach disposeSQL still null.
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
        /// <summary>
        /// Saves a teacher's grading of one student's quiz. The per-question data travels as a
        /// single Details string.
        /// </summary>
        public System.IO.Stream web_saveGradeQuiz(string Args)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Args);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Save_QuizGrade", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(jsonData, "QuizID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(jsonData, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(jsonData, "Details", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection is opened only after all parameters are in place, and is
                    // closed right after the scalar is read and before the result is checked.
                    con.Open();

                    int res = int.Parse(cmd.ExecuteScalar().ToString());
                    con.Close();
                    // Any result below 1 is a failure. For example, 0 yields Error true with
                    // ErrorNumber 0, and 3 yields Result 3.
                    if (res < 1)
                    {
                        resp.Error = true;
                        resp.ErrorNumber = res;
                        resp.Result = "Could not save quiz grade";
                    }
                    else
                    {
                        resp.Result = res;
                    }


                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-002003", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
        /// <summary>
        /// Reads question-bank totals per subject group for a teacher. The filters are TeacherID,
        /// coordinator flag, semester term and user, and each row is returned as a dictionary.
        /// </summary>
        public System.IO.Stream web_getQuizQuestionsBankKPIS(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }

            Dictionary<string, object> dLine = null;
            SqlConnection con = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> jsonData = Utils.parseObject(Arg);
                List<object> arrResp = new List<object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_Get_TeacherQuizQuestionsBankKpis", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(jsonData, "TeacherID", 0)));

                    // IsCoordinator is sent as an integer taken from the JSON, defaulting to 0,
                    // rather than as a boolean.
                    cmd.Parameters.Add(new SqlParameter("@IsCoordinator", jsonObj.jsonObj.getInt(jsonData, "IsCoordinator", 0)));

                    cmd.Parameters.Add(new SqlParameter("@SemesterTerm", jsonObj.jsonObj.getInt(jsonData, "SemesterTerm", 0)));

                    // UserID is read as a string, defaulting to empty, unlike the integer
                    // TeacherID filter.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(jsonData, "UserID", "")));



                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dLine = new Dictionary<string, object>();
                        dLine["SubjectGroupID"] = jsonObj.jsonObj.getInt(reader, "SubjectGroupID", 0);
                        dLine["SubjectGroupCode"] = jsonObj.jsonObj.getString(reader, "SubjectGroupCode", "");
                        // Several output keys differ from their column names: SubjectGroupAName
                        // comes from SubjectGroupName, and SubjectImage comes from
                        // SubjectGroupImage.
                        dLine["SubjectGroupAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupName", "");
                        dLine["SubjectGroupEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupEName", "");
                        dLine["SubjectGroupAliasAName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasAName", "");
                        dLine["SubjectGroupAliasEName"] = jsonObj.jsonObj.getString(reader, "SubjectGroupAliasEName", "");
                        dLine["SubjectImage"] = jsonObj.jsonObj.getString(reader, "SubjectGroupImage", "");
                        // TotalQuestions defaults to 0 when the column cannot be read as an
                        // integer.
                        dLine["TotalQuestions"] = jsonObj.jsonObj.getInt(reader, "TotalQuestions", 0);
                       


                        


                        arrResp.Add(dLine);

                    }
                    // The reader is closed before the connection, because the connection stays
                    // busy while a reader is open on it.
                    reader.Close();

                    con.Close();
                    resp.Result = arrResp;


                }
            }
            catch (Exception ex)
            {
                // Errors here are logged under a "gen" code, unlike the "quz" codes used by most
                // of the other quiz endpoints.
                Utils.handleException(ex, "3-gen-005074", resp);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(resp);
        }
    }
}
