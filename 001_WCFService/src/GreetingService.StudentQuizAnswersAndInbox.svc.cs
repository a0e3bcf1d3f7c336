/*
 * Serves student quiz, inbox and student-document endpoints: saving a quiz answer with optional
 * uploaded attachments, starting and submitting a quiz, logging quiz activity, listing inbox
 * messages and marking one read, updating a student's personal info with document uploads, and
 * listing those documents. Each public method authenticates first, parses its arguments into a
 * dictionary, calls one stored procedure on the CONN_MAIN connection and returns a Response
 * serialized by Utils.json. When the procedure's result is too small, the method sets Error and
 * puts that result in ErrorNumber; exceptions go to Utils.handleException with a code specific to
 * the method. web_saveStudentQuizAnswer runs SaveQuizAnswerAttachments before its stored
 * procedure, and both steps receive the same uid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Web;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Writes each posted file to a folder for the current day, then inserts one row per file
        /// into QuizQuestionAnswersAttachmentsTemp inside a single transaction, tagging every row
        /// with uid. It returns false if a file has a server-script extension, if saving or
        /// resizing a file throws, if any insert affects no row, or if the database step throws.
        /// The file stage finishes before any database work starts, so a file failure means no rows
        /// are written. Files already written to disk before a failure are not removed here.
        /// </summary>
        private bool SaveQuizAnswerAttachments(Dictionary<string, object> answer, HttpFileCollection files, string currentUser, string uid)
        {
            // One flag serves both the file stage and the database stage; the method returns its
            // negation.
            bool HasError = false;


            SqlCommand sqlCmd;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;

            // Holds the original name and web path of each saved file. It is filled completely
            // before the transaction opens, so the inserts only run once every file is on disk.
            List<Dictionary<string, object>> filesuploded = new List<Dictionary<string, object>>();
            Dictionary<string, object> fileuploded = null;


            for (int i = 0; i < files.Count; i++)
            {

                HttpPostedFile r_file = files[i];
                string attachmentPath = "";
                string file_extension = Path.GetExtension(r_file.FileName);
                // A server-script extension stops the loop, and the HasError check after the loop
                // returns false before any database work.
                if (Utils.isServerScript(file_extension))
                {
                    HasError = true;
                    break;
                }
                // The stored name is the timestamp, then four random digits, then the client's
                // extension; for example timestamp T, digits "0427" and ".jpg" give "T0427.jpg".
                // The client's own file name is kept only in the Attachment column.
                string file_name = Utils.getTimeStamp() + Utils.getRandomNumber(4) + file_extension;
                // Files are grouped by the current day in yyyy-MM-dd form under
                // Uploads/QuizUploads/QuestionAnswerAttachments.
                string directoryBase = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "QuestionAnswerAttachments", DateTime.Now.ToString("yyyy-MM-dd"));

                // The folder is created on the first upload of the day and reused afterwards.
                if (!Directory.Exists(directoryBase))
                {
                    Directory.CreateDirectory(directoryBase);
                }
                try
                {
                    r_file.SaveAs(Path.Combine(directoryBase, file_name));

                    // ResizeFile is called with 768 on the saved file. Both branches are empty, so
                    // its result does not change what is returned or stored.
                    if (Utils.ResizeFile(Path.Combine(directoryBase, file_name), 768))
                    {

                    }
                    else
                    {

                    }

                    // The web-relative path mirrors the folder on disk beneath /Uploads and is
                    // what gets stored in AttachmentPath.
                    attachmentPath = "/Uploads/QuizUploads/QuestionAnswerAttachments/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + file_name;

                    fileuploded = new Dictionary<string, object>()
                    {
                        { "Attachment",  r_file.FileName },
                        { "AttachmentPath", attachmentPath },

                    };

                    filesuploded.Add(fileuploded);


                }
                catch (Exception)
                {
                    // Any exception while saving or resizing ends the loop, and the method returns
                    // false without touching the database.
                    HasError = true;
                    break;
                }
            }

            if (HasError)
            {
                return false;
            }

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // All inserts share one transaction, so they either commit together or are
                    // rolled back together. The isolation level is ReadUncommitted.
                    SqlTransaction myTrans = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
                    try
                    {
                        foreach (Dictionary<string, object> fileuploadedrow in filesuploded)
                        {

                            // A new command is built for each file. QuizID, QuestionID, StudentID,
                            // EntryUser and UID are the same on every row; only Attachment and
                            // AttachmentPath change.
                            sqlCmd = new SqlCommand("INSERT INTO QuizQuestionAnswersAttachmentsTemp" +
                                                    "(QuizID, QuestionID, StudentID, Attachment, AttachmentPath, " +
                                                    "EntryDate, EntryUser, UID) VALUES" +
                                                    "(@QuizID, @QuestionID, @StudentID, @Attachment, @AttachmentPath, " +
                                                    "GETDATE(), @EntryUser, @UID)", conn, myTrans);

                            sqlCmd.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(answer, "QuizID")));
                            sqlCmd.Parameters.Add(new SqlParameter("@QuestionID", jsonObj.jsonObj.getInt(answer, "QuestionID")));
                            sqlCmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(answer, "StudentID")));
                            sqlCmd.Parameters.Add(new SqlParameter("@Attachment", jsonObj.jsonObj.getString(fileuploadedrow, "Attachment")));
                            sqlCmd.Parameters.Add(new SqlParameter("@AttachmentPath", jsonObj.jsonObj.getString(fileuploadedrow, "AttachmentPath")));
                            sqlCmd.Parameters.Add(new SqlParameter("@EntryUser", currentUser));
                            sqlCmd.Parameters.Add(new SqlParameter("@UID", uid));

                            int val = 0;
                            val = sqlCmd.ExecuteNonQuery();

                            // An insert that reports no affected row marks failure but does not
                            // stop the loop. The commit or rollback decision is made once, after
                            // every row.
                            if (val < 1)
                            {
                                HasError = true;
                            }
                        }

                        // If any insert failed, rollback discards the rows of the whole batch,
                        // including those that succeeded.
                        if (HasError)
                        {
                            myTrans.Rollback();
                        }
                        else
                        {
                            myTrans.Commit();
                        }
                    }
                    finally
                    {
                        // The transaction is disposed in finally, so it is released even when an
                        // insert throws; that exception then reaches the outer catch.
                        if (myTrans != null) myTrans.Dispose();
                    }

                    conn.Close();
                }
            }
            catch (Exception x)
            {
                // Database errors are logged and turned into a false result rather than thrown to
                // the caller.
                Utils.writeToErrorLog("Failed to upload quiz answer attachments: " + x.Message);
                HasError = true;
            }
            finally
            {
                // sqlQuery and reader are never assigned in this method, so only the connection is
                // actually released here.
                Utils.disposeSQL(conn, sqlQuery, reader);
            }

            // True only when every file was saved and every row was committed.
            return !HasError;
        }

        //QUIZZES
        public Stream web_saveStudentQuizAnswer()
        {
            //DECLARATIONS
            Response response = new Response();
            // Authentication runs before the request is read; on failure the session error is
            // serialized and returned at once.
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                // The request is multipart: files come from Request.Files, and the answer fields
                // come from JSON in the form field "params". The default "{}" gives an empty
                // dictionary when that field is missing.
                HttpFileCollection filesColl = HttpContext.Current.Request.Files;
                Dictionary<string, object> obj = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));


                // Pauses for a number of milliseconds parsed from Utils.getRandomNumber(3) before
                // the uid is built.
                Thread.Sleep(int.Parse(Utils.getRandomNumber(3)));
                // Builds uid by joining QuizID, StudentID, QuestionID and a timestamp as strings
                // with no separator; for example "12", "345" and "6" give "123456" followed by the
                // timestamp. The same uid is passed to the attachment inserts and to
                // web_Save_QuizAnswer.
                string uid = "" + jsonObj.jsonObj.getString(obj, "QuizID", "0") + jsonObj.jsonObj.getString(obj, "StudentID", "0") + jsonObj.jsonObj.getString(obj, "QuestionID", "0") + Utils.getTimeStamp() + "";

                // Attachments are stored first. If storing fails, the method returns error -500
                // and the answer itself is not saved.
                if (filesColl.Count > 0)
                {
                    // The key that SaveQuizAnswerAttachments records as EntryUser is the same
                    // current user that is later sent as @CurrentUser.
                    if (!SaveQuizAnswerAttachments(obj, filesColl, Utils.getCurrentUser(), uid))
                    {
                        response.Error = true;
                        response.ErrorNumber = -500;
                        response.Result = "Could not upload attachments";
                        return Utils.json(response);
                    }
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // web_Save_QuizAnswer receives every answer field. String fields that are
                    // absent default to "", and ChoiceID is read with getInt like the ids.
                    sqlQuery = new SqlCommand("web_Save_QuizAnswer", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    sqlQuery.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(obj, "QuizID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@QuestionID", jsonObj.jsonObj.getInt(obj, "QuestionID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@ChoiceID", jsonObj.jsonObj.getInt(obj, "ChoiceID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@Answer", jsonObj.jsonObj.getString(obj, "Answer", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@Type", jsonObj.jsonObj.getString(obj, "Type", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@FileType", jsonObj.jsonObj.getString(obj, "FileType", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@Note", jsonObj.jsonObj.getString(obj, "Note", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@DueDate", jsonObj.jsonObj.getString(obj, "DueDate", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@FromTime", jsonObj.jsonObj.getString(obj, "FromTime", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@ToTime", jsonObj.jsonObj.getString(obj, "ToTime", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // An empty string is always sent for the computer name.
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    sqlQuery.Parameters.Add(new SqlParameter("@UID", uid));

                    conn.Open();
                    // The first column of the first row is parsed as an int. A null or non-numeric
                    // result throws and is handled by the catch below.
                    int res = int.Parse(sqlQuery.ExecuteScalar().ToString());
                    conn.Close();

                    // A negative result is the procedure's error code and is returned in
                    // ErrorNumber; zero or above counts as success.
                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not save quiz answer!";
                    }
                    else
                    {
                        // On success the response carries the attachments of this quiz question
                        // for the student, read by getStudentQuizQuestionsAttachment with both
                        // flags false.
                        response.Result = getStudentQuizQuestionsAttachment(jsonObj.jsonObj.getInt(obj, "QuizID"), jsonObj.jsonObj.getInt(obj, "StudentID"),jsonObj.jsonObj.getInt(obj, "QuestionID"),false,false);

                    }
                }
            }
            catch (Exception x)
            {
                // The error code passed here tells this endpoint's failures apart from those of
                // the other methods.
                Utils.handleException(x, "1-quz-003002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }
            return Utils.json(response);
        }

        public Stream web_startStudentQuiz(string Args)
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                // Pauses for a number of milliseconds parsed from Utils.getRandomNumber(3) before
                // calling the procedure.
                Thread.Sleep(int.Parse(Utils.getRandomNumber(3)));

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    sqlQuery = new SqlCommand("web_startStudentQuiz", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    // The quiz id is read from the key "ID" here, while submit and save-answer
                    // read "QuizID". Callers must send the matching key, or getInt's value for a
                    // missing key is used.
                    sqlQuery.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(obj, "ID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // The first column of the result is parsed as an int; a null result throws
                    // into the catch.
                    int res = int.Parse(sqlQuery.ExecuteScalar().ToString());
                    conn.Close();

                    // A negative value is an error code; anything else is returned to the client
                    // as the result.
                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not start quiz !";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-quz-003003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }

            return Utils.json(response);
        }

        public Stream web_submitStudentQuiz(string Args)
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                // Pauses for a number of milliseconds parsed from Utils.getRandomNumber(3), as
                // web_startStudentQuiz does.
                Thread.Sleep(int.Parse(Utils.getRandomNumber(3)));

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    sqlQuery = new SqlCommand("web_submitStudentQuiz", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    // The quiz id is read from "QuizID", unlike web_startStudentQuiz, which reads
                    // "ID".
                    sqlQuery.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(obj, "QuizID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int res = int.Parse(sqlQuery.ExecuteScalar().ToString());
                    conn.Close();

                    // A negative value is an error code; zero or above is returned as the result.
                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not submit quiz!";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-quz-003004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Records one quiz activity entry through AddToLogQuizzes using the type, file type, note,
        /// quiz and time-window fields from Args. Unlike start and submit, there is no random pause
        /// before the call.
        /// </summary>
        public Stream web_saveStudentQuizLog(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    sqlQuery = new SqlCommand("AddToLogQuizzes", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    sqlQuery.Parameters.Add(new SqlParameter("@User", Utils.getCurrentUser()));
                    sqlQuery.Parameters.Add(new SqlParameter("@ComputerName", ""));
                    sqlQuery.Parameters.Add(new SqlParameter("@Type", jsonObj.jsonObj.getString(obj, "Type", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@FileType", jsonObj.jsonObj.getString(obj, "FileType", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@Note", jsonObj.jsonObj.getString(obj, "Note", "")));
                    // QuizID defaults to 0 when absent; every string field defaults to "".
                    sqlQuery.Parameters.Add(new SqlParameter("@QuizID", jsonObj.jsonObj.getInt(obj, "QuizID", 0)));
                    sqlQuery.Parameters.Add(new SqlParameter("@DueDate", jsonObj.jsonObj.getString(obj, "DueDate", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@FromTime", jsonObj.jsonObj.getString(obj, "FromTime", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@ToTime", jsonObj.jsonObj.getString(obj, "ToTime", "")));

                    conn.Open();
                    // The procedure's first column is parsed as an int; a negative value becomes
                    // an error response.
                    int res = int.Parse(sqlQuery.ExecuteScalar().ToString());
                    conn.Close();

                    if (res < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Failed to save log file";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "3-quz-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }

            return Utils.json(response);
        }
        /// <summary>
        /// Lists a student's inbox messages for one subject as a list of dictionaries. Every column
        /// is copied as-is except Date and MessageType, which are rewritten after the copy.
        /// </summary>
        public Stream web_getStudentInboxMessages(string Args)
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> responseList = new List<object>();
            Dictionary<string, object> item = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    sqlQuery = new SqlCommand("GetStudentInboxMessages", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID")));
                    // MessageID is always 0 here, so this call never selects a single message by
                    // id.
                    sqlQuery.Parameters.Add(new SqlParameter("@MessageID", int.Parse("0")));
                    sqlQuery.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID")));
                    reader = sqlQuery.ExecuteReader();
                    string appDate = "";
                    while (reader.Read())
                    {
                        item = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Date and MessageType are skipped during the column copy because they
                            // are set explicitly below.
                            if (reader.GetName(i) == "Date" || reader.GetName(i) == "MessageType")
                            {
                                continue;
                            }
                            item[reader.GetName(i)] = reader.GetValue(i);
                        }

                        // The date is reformatted with Utils.getAppDate. When the formatted value
                        // is "01/01/1900", it is not taken as the message's date.
                        if (!String.IsNullOrEmpty(jsonObj.jsonObj.getString(reader, "Date")))
                        {
                            if (Utils.getAppDate(jsonObj.jsonObj.getString(reader, "Date")) != "01/01/1900")
                            {
                                appDate = Utils.getAppDate(jsonObj.jsonObj.getString(reader, "Date"));
                            }
                        }
                        item["Date"] = appDate;
                        // MessageType is always returned as an empty string, whatever the
                        // procedure sent.
                        item["MessageType"] = "";

                        responseList.Add(item);
                    }
                    reader.Close();
                    conn.Close();
                }
                // An empty result set gives an empty list rather than an error.
                response.Result = responseList;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }
            return Utils.json(response);
        }

        public Stream web_readStudentMessage(string Args)
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    string SPQuery = "web_MessagesReadByStudent";

                    sqlQuery = new SqlCommand(SPQuery, conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    // The message and student ids are read with getInt, so missing keys give
                    // getInt's default.
                    sqlQuery.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(obj, "MessageID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentComputer", ""));


                    // ExecuteNonQuery returns the rows affected, or -1 when the procedure reports
                    // no count.
                    int res = sqlQuery.ExecuteNonQuery();

                    // A count below 1, including -1, is treated as an error and returned in
                    // ErrorNumber with an empty result; a count of 1 or more returns true.
                    if (res < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "";
                    }
                    else
                    {
                        response.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-std-0010045", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }

            return Utils.json(response);
        }


        // IG
        public System.IO.Stream web_IGUpdateStudentPersonalInfo()
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand sqlQuery = null;
            //--------------------------------------------------
            //BODY
            try
            {
                // Files come from Request.Files and the student fields from JSON in the form field
                // "Arg"; the default "{}" gives an empty dictionary.
                HttpFileCollection filesColl = HttpContext.Current.Request.Files;
                Dictionary<string, object> obj = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "Arg", "{}"));
                string attachmentsDelimited = "";
                Dictionary<string, string> attachmentData = new Dictionary<string, string>();

                if (filesColl != null && filesColl.Count > 0)
                {
                    // Enumerating an HttpFileCollection yields the form keys. Each key is parsed
                    // as a JSON object after "%22" is turned back into a double quote, and the
                    // conditionID this method uses comes from that object.
                    foreach (string file in filesColl)
                    {
                        HttpPostedFile r_file = filesColl[file];
                        Dictionary<string, object> uploaded_attachment = Utils.parseObject(file.Replace("%22","\""));

                        string documentsBase = Utils.getWCFPath("Documents");
                        // The target folder is Documents/FatherID/StudentID/conditionID; any
                        // missing id becomes "0".
                        string directoryBase = Path.Combine(documentsBase, jsonObj.jsonObj.getString(obj, "FatherID", "0"), jsonObj.jsonObj.getString(obj, "StudentID", "0"), jsonObj.jsonObj.getString(uploaded_attachment, "conditionID", "0"));
                        // A folder that IsInsideFolder does not place under the Documents root
                        // throws. The catch then ends the whole request before the stored
                        // procedure runs, and files saved by earlier loop passes stay on disk.
                        if (!IsInsideFolder(directoryBase, documentsBase))
                        {
                            throw new UnauthorizedAccessException("Invalid document folder.");
                        }
                        if (!Directory.Exists(directoryBase))
                        {
                            Directory.CreateDirectory(directoryBase);
                        }

                        string file_extension = Path.GetExtension(r_file.FileName);
                        // A server-script extension throws, ending the request the same way.
                        if (Utils.isServerScript(file_extension))
                        {
                            throw new Exception("File type is not allowed");
                        }

                        // The name is the current time down to ten-thousandths of a second, plus
                        // the client's extension.
                        string file_name = DateTime.Now.ToString("yyyyMMddhhmmssffff") + file_extension;

                        // The web path mirrors the disk folder beneath /Documents and is what gets
                        // sent to the procedure.
                        string relativePath = "/Documents/" + jsonObj.jsonObj.getString(obj, "FatherID", "0") + "/" + jsonObj.jsonObj.getString(obj, "StudentID", "0") + "/" + jsonObj.jsonObj.getInt(uploaded_attachment, "conditionID", 0) + "/" + file_name;

                        directoryBase = Path.Combine(directoryBase, file_name);

                        // directoryBase now holds the full file path, not the folder.
                        r_file.SaveAs(directoryBase);

                        // Each file adds "conditionID,originalName,relativePath;" to the list. For
                        // example, condition 3 and "passport.pdf" add
                        // "3,passport.pdf,/Documents/F/S/3/<name>.pdf;", where F and S are the
                        // father and student ids.
                        attachmentsDelimited += jsonObj.jsonObj.getInt(uploaded_attachment, "conditionID", 0) + "," + r_file.FileName + "," + relativePath + ";";

                        // DeletedAttachmentsPaths is a comma-separated list of file paths; empty
                        // entries are skipped.
                        string[] deletedAttachments = jsonObj.jsonObj.getString(obj, "DeletedAttachmentsPaths", "").Split(new char[] { ',' });

                        foreach (string attachPath in deletedAttachments)
                        {
                            if (!string.IsNullOrEmpty(attachPath))
                                try
                                {
                                    // Each path must pass IsInsideFolder against the Documents
                                    // root before it is deleted.
                                    if (!IsInsideFolder(attachPath, documentsBase))
                                    {
                                        throw new UnauthorizedAccessException("Invalid attachment path: " + attachPath);
                                    }

                                    File.Delete(attachPath);
                                }
                                catch (Exception x)
                                {
                                    // A failed or refused deletion is only logged; it does not
                                    // stop the upload or the save.
                                    Utils.writeToErrorLog("Error while writing log: " + x.Message);
                                }
                        }
                        // A one-millisecond pause before the next file lets the clock move on, so
                        // consecutive files are less likely to get the same timestamp name.
                        Thread.Sleep(1);
                    }
                }

                // The assembled attachment list is written to the error log on every call,
                // including when it is empty.
                Utils.writeToErrorLog("attachmentsDelimited: " + attachmentsDelimited);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    sqlQuery = new SqlCommand("web_IGUpdateStudentPersonalInfo", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;

                    sqlQuery.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID")));
                    sqlQuery.Parameters.Add(new SqlParameter("@EName", jsonObj.jsonObj.getString(obj, "EName", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@EFather", jsonObj.jsonObj.getString(obj, "EFather", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@EGrandFather", jsonObj.jsonObj.getString(obj, "EGrandFather", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@EFamily", jsonObj.jsonObj.getString(obj, "EFamily", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@EFullName", jsonObj.jsonObj.getString(obj, "EFullName", "")));
                    // Date strings are converted by Utils.getSQLDate before they are sent.
                    sqlQuery.Parameters.Add(new SqlParameter("@DOB", Utils.getSQLDate(jsonObj.jsonObj.getString(obj, "DOB", ""))));
                    sqlQuery.Parameters.Add(new SqlParameter("@PassportExpiryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(obj, "PassportExpiryDate", ""))));
                    sqlQuery.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(obj, "Gender", 0)));
                    sqlQuery.Parameters.Add(new SqlParameter("@NationalNo", jsonObj.jsonObj.getString(obj, "NationalNo", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@pasNo", jsonObj.jsonObj.getString(obj, "pasNo", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@Attachments", attachmentsDelimited));
                    // DeletedAttachments is a separate field from DeletedAttachmentsPaths and goes
                    // to the procedure unchanged.
                    sqlQuery.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(obj, "DeletedAttachments", "")));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    sqlQuery.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    int res = int.Parse(sqlQuery.ExecuteScalar().ToString());
                    conn.Close();

                    // Here a result of 0 is also an error, because the check is below 1 rather
                    // than below 0 as in the quiz methods.
                    if (res < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = res;
                        response.Result = "Could not save students Info !!";
                    }
                    else
                    {
                        response.Result = res;
                    }
                }
            }
            catch (Exception x)
            {
                Utils.handleException(x, "3-gen-006655", response);
            }
            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns every row of web_Get_IGStudentDocuments for the given StudentID as a list of
        /// dictionaries. StudentID defaults to 0 when absent.
        /// </summary>
        public Stream Web_GetIGStudentAttachment(string Arg)
        {
            //DECLARATIONS
            Response response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand sqlQuery = null;
            SqlDataReader reader = null;
            List<object> responseList = new List<object>();
            Dictionary<string, object> item = null;
            //--------------------------------------------------
            //BODY
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Arg);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    sqlQuery = new SqlCommand("web_Get_IGStudentDocuments", conn);
                    sqlQuery.CommandType = CommandType.StoredProcedure;
                    // A CommandTimeout of 0 makes ADO.NET wait for the procedure without any time
                    // limit.
                    sqlQuery.CommandTimeout = 0;

                    sqlQuery.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));

                    conn.Open();

                    reader = sqlQuery.ExecuteReader();

                    while (reader.Read())
                    {
                        item = new Dictionary<string, object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Every column is copied under its own name with its raw value, so the
                            // client receives exactly the procedure's columns.
                            item[reader.GetName(i)] = reader.GetValue(i);
                        }

                        responseList.Add(item);
                    }
                    reader.Close();
                    conn.Close();
                }

                // No matching rows give an empty list rather than an error.
                response.Result = responseList;
            }
            catch (Exception x)
            {
                Utils.handleException(x, "1-ig-001001", response);
            }

            finally
            {
                Utils.disposeSQL(conn, sqlQuery, reader);
            }
            return Utils.json(response);
        }
    }
}
