/*
 * Serves the quiz question bank and a few related school records as web endpoints, each returning
 * a JSON stream built from a Response object. Every public endpoint first checks the session with
 * authentication.AuthenticateUser and, if that fails, returns a session error without touching the
 * database. Otherwise it parses its arguments into a dictionary, opens the CONN_MAIN connection,
 * runs one stored procedure or SQL statement, and copies the outcome into Response. Images arrive
 * as base64 strings and audio as posted files; both are written under per-day folders in the
 * Uploads tree, and their relative URLs are what the database stores. The two list endpoints
 * return rows that have no equation image yet, and the two update endpoints fill that image in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Saves a question through web_Save_QuizQuestionBank, then inserts one
        /// QuizQuestionBankDetails row for each entry in the Choices array, using the scalar the
        /// procedure returns as the parent ID. The request is a multipart form: a 'params' field
        /// holding JSON, plus optional audio files posted as 'Question' and as 'Choice0', 'Choice1'
        /// and so on.
        /// </summary>
        public Stream web_saveQuizQuestionBank()
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            SqlConnection c = null;
            SqlCommand mCommand = null;
            try
            {
                HttpFileCollection hfc = HttpContext.Current.Request.Files;
                // A missing 'params' form field falls back to '{}', so every later lookup in
                // mParams returns its default value.
                Dictionary<string, Object> mParams = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                Dictionary<string, Object> mSystemParams = SystemParameters.GetInstance().GetSystemParameters();

                // The using block disposes the connection even when an exception jumps to the
                // catch below.
                using (c = Utils.getConnection(CONN_MAIN))
                {
                    c.Open();
                    var ImageBase64 = jsonObj.jsonObj.getString(mParams, "Image", "");
                    // The file name is a timestamp, four random digits and .png. It is chosen
                    // before the code knows whether an image was sent at all.
                    var imageName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";
                    // The per-day folder is created here whether or not an image was supplied,
                    // because the empty check comes later.
                    string ImageFolder = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "QuestionImages", DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!Directory.Exists(ImageFolder))
                    {
                        Directory.CreateDirectory(ImageFolder);
                    }
                    // Image is the URL-style path written to the database. The disk path and this
                    // URL each read DateTime.Now separately to get the day folder.
                    var Image = "/Uploads/QuizUploads/QuestionImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + imageName;
                    ImageFolder = Path.Combine(ImageFolder, imageName);
                    // There are three outcomes. Nothing sent gives an empty Image. A saved image
                    // gives its URL. If SaveByteArrayAsImage returns false, the submitted string
                    // itself is stored in the column instead.
                    if (!String.IsNullOrEmpty(ImageBase64))
                    {
                        if (Utils.SaveByteArrayAsImage(ImageFolder, "", ImageBase64) == false)
                        {
                            Image = ImageBase64;
                        }
                    }
                    else
                    {
                        Image = "";
                    }
                    // mAudioName only supplies the extension. mAudio keeps the client's 'Audio'
                    // value unchanged when no file is posted.
                    string mAudioName = jsonObj.jsonObj.getString(mParams, "AudioName", "");
                    string mAudio = jsonObj.jsonObj.getString(mParams, "Audio", "");
                    HttpPostedFile file = hfc["Question"];

                    // When a 'Question' file is posted, its stored path replaces any 'Audio' value
                    // that came from params.
                    if (file != null)
                    {
                        // The extension comes from the client-supplied AudioName, not from the
                        // posted file. A name that does not map to an audio or video type produces
                        // a saved file with no extension.
                        var extension = getAudioExtension(mAudioName); //picked from app
                        string fileName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + extension;
                        /// save audio file on the server
                        string uploadPath = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "QuestionAudio", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(uploadPath))
                        {
                            Directory.CreateDirectory(uploadPath);
                        }
                        mAudio = "/Uploads/QuizUploads/QuestionAudio/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                        file.SaveAs(Path.Combine(uploadPath, fileName));

                        Utils.ResizeFile(uploadPath, 768);
                    }

                    mCommand = new SqlCommand("web_Save_QuizQuestionBank", c);
                    mCommand.CommandType = CommandType.StoredProcedure;

                    // Missing numeric fields are sent as 0 and missing flags as false, and the
                    // procedure receives them unchanged.
                    mCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(mParams, "ID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(mParams, "Code", "")));
                    mCommand.Parameters.Add(new SqlParameter("@Question", jsonObj.jsonObj.getString(mParams, "Question", "")));
                    mCommand.Parameters.Add(new SqlParameter("@Type", jsonObj.jsonObj.getInt(mParams, "Type", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(mParams, "IsActive", false)));
                    mCommand.Parameters.Add(new SqlParameter("@Grade", jsonObj.jsonObj.getDouble(mParams, "Grade", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(mParams, "Description", "")));
                    mCommand.Parameters.Add(new SqlParameter("@Image", Image));
                    mCommand.Parameters.Add(new SqlParameter("@Audio", mAudio));
                    mCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(mParams, "SchoolID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(mParams, "ClassID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(mParams, "SubjectID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(mParams, "SemesterID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@QuizQuestionDifficultyLevelID", jsonObj.jsonObj.getInt(mParams, "QuizQuestionDifficultyLevelID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(mParams, "Notes", "")));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The scalar is parsed as an int. A null or non-numeric result throws here,
                    // and the catch then fills Response through handleException.
                    int mResult = int.Parse(mCommand.ExecuteScalar().ToString());
                    // Results below 1 are failure codes from the procedure. The code is copied to
                    // ErrorNumber, and no choices are written.
                    if (mResult < 1)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = "Could not save Quiz Question Bank";
                    }
                    else
                    {
                        // If Choices is missing or is not an ArrayList, the as-cast gives null and
                        // the foreach throws. The question row has already been saved by then, and
                        // the catch reports the exception.
                        ArrayList mArrayList_Choices = mParams["Choices"] as ArrayList;
                        // This is the choice's position in the array. It advances for every
                        // choice, with or without a file, so the third choice always reads the
                        // file posted as 'Choice2'.
                        int dataDynamiccount = 0;
                        foreach (Dictionary<string, object> mObject in mArrayList_Choices)
                        {
                            // Each choice image follows the same three-outcome rule as the
                            // question image, under the ChoiceImages folder.
                            var ImageBase64_ = jsonObj.jsonObj.getString(mObject, "Image", "");
                            var imageName_ = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";
                            string ImageFolder_ = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "ChoiceImages", DateTime.Now.ToString("yyyy-MM-dd"));
                            if (!Directory.Exists(ImageFolder_))
                            {
                                Directory.CreateDirectory(ImageFolder_);
                            }
                            var Image_ = "/Uploads/QuizUploads/ChoiceImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + imageName_;
                            ImageFolder_ = Path.Combine(ImageFolder_, imageName_);
                            if (!String.IsNullOrEmpty(ImageBase64_))
                            {
                                if (Utils.SaveByteArrayAsImage(ImageFolder_, "", ImageBase64_) == false)
                                {
                                    Image_ = ImageBase64_;
                                }
                            }
                            else
                            {
                                Image_ = "";
                            }

                            // Both audio variables are reassigned from each choice, so a choice
                            // never carries over the question's audio or the previous choice's
                            // audio.
                            mAudioName = jsonObj.jsonObj.getString(mObject, "AudioName", "");
                            mAudio = jsonObj.jsonObj.getString(mObject, "Audio", "");
                            HttpPostedFile file_ = hfc["Choice" + dataDynamiccount];
                            dataDynamiccount++;
                            if (file_ != null)
                            {
                                var extension = getAudioExtension(mAudioName); //picked from app
                                string fileName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + extension;
                                /// save audio file on the server
                                string uploadPath_ = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "QuestionAudio", "ChoiceAudio", DateTime.Now.ToString("yyyy-MM-dd"));
                                if (!Directory.Exists(uploadPath_))
                                {
                                    Directory.CreateDirectory(uploadPath_);
                                }
                                mAudio = "/Uploads/QuizUploads/QuestionAudio/ChoiceAudio/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                                file_.SaveAs(Path.Combine(uploadPath_, fileName));

                                Utils.ResizeFile(uploadPath_, 768);
                            }

                            // Each choice gets a fresh command. OUTPUT INSERTED.ID makes
                            // ExecuteScalar return the new detail row's ID.
                            mCommand = new SqlCommand("INSERT INTO QuizQuestionBankDetails(QuestionBankID, Choice, IsCorrect, Image,IsEquation,Audio) OUTPUT INSERTED.ID VALUES(@QuestionBankID, @Choice, @IsCorrect, @Image,@IsEquation,@Audio)", c);
                            // mResult, the value returned by the save procedure, links every
                            // choice to the question just saved.
                            mCommand.Parameters.Add(new SqlParameter("@QuestionBankID", mResult));
                            mCommand.Parameters.Add(new SqlParameter("@Choice", jsonObj.jsonObj.getString(mObject, "Choice", "")));
                            mCommand.Parameters.Add(new SqlParameter("@IsCorrect", jsonObj.jsonObj.getBool(mObject, "IsCorrect", false)));
                            mCommand.Parameters.Add(new SqlParameter("@Image", Image_));
                            mCommand.Parameters.Add(new SqlParameter("@IsEquation", jsonObj.jsonObj.getBool(mObject, "IsEquation", false)));
                            mCommand.Parameters.Add(new SqlParameter("@Audio", mAudio));



                            int mResult_Details = int.Parse(mCommand.ExecuteScalar().ToString());
                            // A failed insert sets Error but the loop goes on with the remaining
                            // choices. ErrorNumber receives the question's ID, not the detail
                            // result.
                            if (mResult_Details < 1)
                            {
                                mResponse.Error = true;
                                mResponse.ErrorNumber = mResult;
                                mResponse.Result = "Could not save Quiz Question Bank";
                            }

                            System.Threading.Thread.Sleep(1);
                        }

                        // Result is set to the question ID even if a choice insert set Error, so
                        // callers must check Error to detect a partial save.
                        mResponse.Result = mResult;
                    }
                    c.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quzQuestionBank-001001", mResponse);
            }
            return Utils.json(mResponse);
        }

        /// <summary>
        /// Keeps the extension of audioName only when MimeMapping maps it to an audio or video
        /// type. For example, "clip.mp3" maps to audio/mpeg and returns ".mp3", "notes.txt" maps to
        /// text/plain and returns "", and a name with no extension returns "" straight away.
        /// </summary>
        private static string getAudioExtension(string audioName)
        {
            string extension = Path.GetExtension(audioName);
            if (String.IsNullOrEmpty(extension))
            {
                return "";
            }
            // Extensions that MimeMapping does not know map to application/octet-stream, which
            // fails both prefix checks below.
            string mimeType = MimeMapping.GetMimeMapping(extension);
            // Video types pass as well, so a name such as "clip.mp4" keeps ".mp4".
            if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) || mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return extension;
            }
            return "";
        }

        /// <summary>
        /// Deletes a question-bank entry by ID through web_Delete_QuizQuestionBank. Args is a JSON
        /// string; a missing ID is sent as 0.
        /// </summary>
        public Stream web_deleteQuizQuestionBank(string Args)
        {
            SqlConnection c = null;
            SqlDataReader dr = null;
            SqlCommand mCommand = null;
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Args);

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    mCommand = new SqlCommand("web_Delete_QuizQuestionBank", c);
                    mCommand.CommandType = CommandType.StoredProcedure;
                    mCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(mParams, "ID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection opens only after the command and its parameters are built,
                    // and it is closed right after the single scalar read.
                    c.Open();
                    int mResult = int.Parse(mCommand.ExecuteScalar().ToString());
                    c.Close();

                    // Only negative results count as failure here, so 0 is returned as a
                    // successful Result. The save endpoints treat 0 as a failure instead.
                    if (mResult < 0)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = "Could not delete Quiz Question Bank";
                    }
                    else
                    {
                        mResponse.Result = mResult;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-001001", mResponse);
            }
            finally
            {
                // disposeSQL runs on both the success path and the exception path. dr is never
                // assigned and is passed as null.
                Utils.disposeSQL(c, mCommand, dr);
            }
            return Utils.json(mResponse);
        }


        /// <summary>
        /// Passes the StrDetails and DeletedItems strings to Save_StudentsExamBehaviors unchanged;
        /// what format they use is up to the procedure.
        /// </summary>
        public Stream web_saveStudentsExamBehaviors(string Arg)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            SqlConnection c = null;
            SqlCommand mCommand = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Arg);
                mCommand = null;

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    mCommand = new SqlCommand("Save_StudentsExamBehaviors", c);

                    mCommand.CommandType = CommandType.StoredProcedure;

                    mCommand.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(mParams, "StrDetails", "")));

                    mCommand.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(mParams, "DeletedItems", "")));

                    mCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    c.Open();
                    int mResult = int.Parse(mCommand.ExecuteScalar().ToString());
                    c.Close();
                    // On failure, Result carries the same numeric code as ErrorNumber rather than
                    // a message text.
                    if (mResult < 1)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = mResult;
                    }
                    else
                    {
                        mResponse.Result = mResult;
                    }
                }
            }

            catch (Exception ex)
            {
                Utils.handleException(ex, "2-teach-10003", mResponse);
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, null);
            }
            return Utils.json(mResponse);
        }

        /// <summary>
        /// Saves the report-card print date for an exam term through
        /// web_Save_subMarkReportCardDate.
        /// </summary>
        public Stream web_saveSubMarkReportCardDate(string Arg)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            SqlConnection c = null;
            SqlDataReader dr = null;
            SqlCommand mCommand = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Arg);
                using (c = Utils.getConnection(CONN_MAIN))
                {
                    mCommand = new SqlCommand("web_Save_subMarkReportCardDate", c);
                    mCommand.CommandType = CommandType.StoredProcedure;
                    mCommand.Parameters.Add(new SqlParameter("@ExamTerm", jsonObj.jsonObj.getInt(mParams, "ExamTerm", 0)));
                    // The date arrives as a string and goes through Utils.getSQLDate before
                    // binding. An empty string is passed when the field is missing.
                    mCommand.Parameters.Add(new SqlParameter("@ReportCardPrintDate", Utils.getSQLDate(jsonObj.jsonObj.getString(mParams, "ReportCardPrintDate", ""))));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    mCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    c.Open();
                    int mResult = int.Parse(mCommand.ExecuteScalar().ToString());
                    c.Close();
                    // Results below 1 are failures and get a fixed message; otherwise the
                    // procedure's value becomes Result.
                    if (mResult < 1)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = "Could not save The Date ";
                    }
                    else
                    {
                        mResponse.Result = mResult;
                    }
                }
            }


            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-006001", mResponse);
            }

            return Utils.json(mResponse);
        }


        /// <summary>
        /// Lists up to 200 active questions from quizzes that are not cancelled and that still have
        /// no equation image. A question drops off this list once web_updateQuestionsEquations
        /// stores a non-empty image for it.
        /// </summary>
        public Stream web_getAllQuizQuestions(string Args)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            var list = new List<object>();
            Dictionary<object, object> mObj = null;
            SqlCommand mCommand = null;
            SqlDataReader dr = null;
            SqlConnection c = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Args);

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    String sql = "";
                    // A NULL Cancelled counts as not cancelled, and both '' and NULL EquationImage
                    // count as missing. Rows come back in whatever order the server returns, with
                    // no ORDER BY.
                    sql = @"SELECT top 200 QQ.ID QuestionID,Question FROM QuizQuestions QQ
                                    INNER JOIN Quizzes Q ON Q.ID = QQ.QuizID 
                                    WHERE (Q.Cancelled=0 OR Q.Cancelled is null ) and QQ.IsActive=1 
                                    and (QQ.Type=9 OR QQ.Type=8 OR QQ.Type=10) and (QQ.EquationImage = '' OR QQ.EquationImage  IS NULL)";
                    mCommand = new SqlCommand();
                    mCommand.Connection = c;
                    mCommand.CommandText = sql;
                    c.Open();
                    dr = mCommand.ExecuteReader();
                    // Each row becomes a two-key dictionary. getInt and getString supply 0 and ""
                    // when a column is missing or null.
                    while (dr.Read())
                    {
                        mObj = new Dictionary<object, object>();
                        mObj["QuestionID"] = jsonObj.jsonObj.getInt(dr, "QuestionID", 0);
                        mObj["Question"] = jsonObj.jsonObj.getString(dr, "Question", "");
                        list.Add(mObj);
                    }
                    dr.Close();
                    c.Close();
                }
                // When no rows match, Result is an empty list rather than an error.
                mResponse.Result = list;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "Eq-11111111", mResponse);
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return Utils.json(mResponse);
        }
        /// <summary>
        /// Lists up to 200 choices flagged IsEquation whose EquationImage is still empty, limited
        /// to active questions in quizzes that are not cancelled. web_updateChoicesEquations fills
        /// these in.
        /// </summary>
        public Stream web_getAllQuizQuestionsDetails(string Args)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            var list = new List<object>();
            Dictionary<object, object> mObj = null;
            SqlCommand mCommand = null;
            SqlDataReader dr = null;
            SqlConnection c = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Args);

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    String sql = "";
                    // Choices are reached through QuizQuestionDetails joined on QuestionID.
                    // IsEquation has no table prefix, so it must resolve to exactly one of the
                    // joined tables.
                    sql = @"SELECT top 200 QD.ID ChoiceID,Choice FROM QuizQuestions QQ
                                INNER JOIN Quizzes Q ON Q.ID = QQ.QuizID 
                                INNER JOIN QuizQuestionDetails QD ON QQ.ID =QD.QuestionID
                                WHERE (Q.Cancelled=0 OR Q.Cancelled is null ) and QQ.IsActive=1 and IsEquation=1 and (QD.EquationImage = ''OR QD.EquationImage  IS NULL)";
                    mCommand = new SqlCommand();
                    mCommand.Connection = c;
                    mCommand.CommandText = sql;
                    c.Open();
                    dr = mCommand.ExecuteReader();
                    while (dr.Read())
                    {
                        mObj = new Dictionary<object, object>();
                        mObj["ChoiceID"] = jsonObj.jsonObj.getInt(dr, "ChoiceID", 0);
                        mObj["Choice"] = jsonObj.jsonObj.getString(dr, "Choice", "");
                        list.Add(mObj);
                    }
                    dr.Close();
                    c.Close();
                }
                mResponse.Result = list;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "Eq-2222222", mResponse);
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return Utils.json(mResponse);
        }

        /// <summary>
        /// Stores an equation image for one QuizQuestions row. The image is written to disk before
        /// the database is touched, so a failed update still leaves the file in place.
        /// </summary>
        public Stream web_updateQuestionsEquations(string Arg)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            SqlConnection c = null;
            SqlDataReader dr = null;
            SqlCommand mCommand = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Arg);

                var ImageBase64 = jsonObj.jsonObj.getString(mParams, "Image", "");
                var imageName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";
                string ImageFolder = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "QuestionImages", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(ImageFolder))
                {
                    Directory.CreateDirectory(ImageFolder);
                }
                var Image = "/Uploads/QuizUploads/QuestionImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + imageName;
                ImageFolder = Path.Combine(ImageFolder, imageName);
                // An empty Image sets the column to '', which keeps the question in the
                // web_getAllQuizQuestions list.
                if (!String.IsNullOrEmpty(ImageBase64))
                {
                    if (Utils.SaveByteArrayAsImage(ImageFolder, "", ImageBase64) == false)
                    {
                        Image = ImageBase64;
                    }
                }
                else
                {
                    Image = "";
                }

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    c.Open();
                    mCommand = new SqlCommand(); List<string> list = new List<string>();
                    string sql = "";
                    sql = @"UPDATE QuizQuestions SET EquationImage =  @Image WHERE ID = @ID";
                    mCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(mParams, "ID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@Image", Image));
                    mCommand.CommandText = sql;
                    mCommand.Connection = c;
                    // ExecuteNonQuery returns the number of rows changed. A missing or unknown ID
                    // matches no row, so the count is 0 and it is reported as an error with
                    // ErrorNumber 0.
                    var mResult = mCommand.ExecuteNonQuery();
                    // Only the failure branch sets Result; success leaves Result as the Response
                    // object had it.
                    if (mResult < 1)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = "Could not update QuizQuestions";
                    }
                    c.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "eq-33333333", mResponse);
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return Utils.json(mResponse);
        }

        /// <summary>
        /// Does the same as web_updateQuestionsEquations for a QuizQuestionDetails row, saving the
        /// image under ChoiceImages. A stored non-empty image removes the choice from
        /// web_getAllQuizQuestionsDetails.
        /// </summary>
        public Stream web_updateChoicesEquations(string Arg)
        {
            Response mResponse = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(mResponse);
                return Utils.json(mResponse);
            }
            SqlConnection c = null;
            SqlDataReader dr = null;
            SqlCommand mCommand = null;
            try
            {
                Dictionary<string, Object> mParams = Utils.parseObject(Arg);

                var ImageBase64 = jsonObj.jsonObj.getString(mParams, "Image", "");
                var imageName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";
                string ImageFolder = Path.Combine(Utils.getWCFPath("Uploads"), "QuizUploads", "ChoiceImages", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(ImageFolder))
                {
                    Directory.CreateDirectory(ImageFolder);
                }
                var Image = "/Uploads/QuizUploads/ChoiceImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + imageName;
                ImageFolder = Path.Combine(ImageFolder, imageName);
                if (!String.IsNullOrEmpty(ImageBase64))
                {
                    if (Utils.SaveByteArrayAsImage(ImageFolder, "", ImageBase64) == false)
                    {
                        Image = ImageBase64;
                    }
                }
                else
                {
                    Image = "";
                }

                using (c = Utils.getConnection(CONN_MAIN))
                {
                    c.Open();
                    mCommand = new SqlCommand(); List<string> list = new List<string>();
                    string sql = "";
                    sql = @"UPDATE QuizQuestionDetails SET EquationImage =  @Image WHERE ID = @ID";
                    mCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(mParams, "ID", 0)));
                    mCommand.Parameters.Add(new SqlParameter("@Image", Image));
                    mCommand.CommandText = sql;
                    mCommand.Connection = c;
                    // The changed-row count follows the same rule as the question update: 0 means
                    // no detail row had that ID.
                    var mResult = mCommand.ExecuteNonQuery();
                    if (mResult < 1)
                    {
                        mResponse.Error = true;
                        mResponse.ErrorNumber = mResult;
                        mResponse.Result = "Could not update QuizQuestions";
                    }
                    c.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "eq-4444444", mResponse);
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return Utils.json(mResponse);
        }

        /// <summary>
        /// Reads one user row into a small profile dictionary with AdminID, an empty Code and Name.
        /// It returns an empty dictionary when no row matches.
        /// </summary>
        Dictionary<string, Object> getAdminProfile(string AdminID)
        {
            Dictionary<string, Object> mObj = new Dictionary<string, Object>();
            SqlDataReader dr = null;
            SqlConnection c = null;
            SqlCommand mCommand = null;
            try
            {
                using (c = Utils.getConnection(CONN_MAIN))
                {
                    c.Open();
                    mCommand = new SqlCommand("SELECT * FROM Users WHERE ID = @AdminID", c);
                    mCommand.Parameters.Add(new SqlParameter("@AdminID", AdminID));
                    dr = mCommand.ExecuteReader();
                    // Each row replaces mObj, so if several rows match, the last one read wins.
                    while (dr.Read())
                    {
                        mObj = new Dictionary<string, object>();
                        // AdminID comes from the User_ID column, while the WHERE clause filters on
                        // the ID column.
                        mObj["AdminID"] = jsonObj.jsonObj.getInt(dr, "User_ID", 0);
                        mObj["Code"] = "";
                        mObj["Name"] = jsonObj.jsonObj.getString(dr, "FullName", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are not thrown. The caller gets a dictionary whose only key, 'exception',
                // holds the message, and must look for that key.
                mObj = new Dictionary<string, object>();
                mObj["exception"] = ex.Message;
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return mObj;
        }

        /// <summary>
        /// Returns the school ID, Name and EName for the user's default school. It returns an empty
        /// dictionary when no school matches, or a dictionary with an 'exception' key on error.
        /// </summary>
        Dictionary<string, Object> getDefaultSchool(string UserID)
        {
            Dictionary<string, Object> mObj = new Dictionary<string, Object>();
            SqlDataReader dr = null;
            SqlConnection c = null;
            SqlCommand mCommand = null;
            // The user ID is written to the error log on every call, before the query runs.
            Utils.writeToErrorLog("ID:" + UserID);
            try
            {
                using (c = Utils.getConnection(CONN_MAIN))
                {
                    c.Open();
                    // Keeps User_Rights schools for the user whose DefaultSchool equals the
                    // SchoolID of one Teacher_Rights row for the same user with SchoolID above 0.
                    // Without an ORDER BY, which row top 1 picks is left to the server.
                    mCommand = new SqlCommand("SELECT DISTINCT SchoolID,Schools.Name SchoolName, Schools.EName SchoolEName FROM User_Rights INNER JOIN Schools On User_Rights.SchoolID = Schools.ID WHERE User_Rights.UserID = @UserID AND DefaultSchool IN(select top 1 Teacher_Rights.SchoolID from Teacher_Rights where UserID = @UserID and Teacher_Rights.SchoolID > 0)", c);
                    mCommand.Parameters.Add(new SqlParameter("@UserID", UserID));
                    dr = mCommand.ExecuteReader();
                    // As in getAdminProfile, each row overwrites mObj, so only the last school
                    // read is returned.
                    while (dr.Read())
                    {
                        mObj = new Dictionary<string, object>();
                        mObj["School"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        mObj["SchoolName"] = jsonObj.jsonObj.getString(dr, "SchoolName", "");
                        mObj["SchoolEName"] = jsonObj.jsonObj.getString(dr, "SchoolEName", "");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query replaces any partial result with just the 'exception' entry.
                mObj = new Dictionary<string, object>();
                mObj["exception"] = ex.Message;
            }
            finally
            {
                Utils.disposeSQL(c, mCommand, dr);
            }
            return mObj;
        }
    }
}
