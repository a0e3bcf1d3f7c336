/*
 * Saves a quiz sent as a multipart form, where the "params" form field holds the quiz fields as
 * JSON with a Questions array, and posted files carry question and choice audio keyed by position.
 * web_saveQuiz first refuses to change a quiz that already has answers. It then builds a UID from
 * the school, teacher, class, section and subject values plus a timestamp, and SaveQuizQuestions
 * writes questions, choices and attachment rows into the Temp tables tagged with that UID. Only
 * after that is web_Save_Quiz called with the same UID. On success it may start a background
 * push-notification thread and deletes removed attachment files that lie under Uploads.
 * web_saveQuizQuestionAttachments stores uploaded files separately and returns the Attachment and
 * AttachmentPath pairs that SaveQuizQuestions later reads.
 */
namespace WCF.Service
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Security.Cryptography;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Data;
    using System.IO;
    using System.Threading;
    using WCF.Service.jsonObj;
    using Google.Apis.Auth;
    using System.ServiceModel.Activation;
    using CrystalDecisions.CrystalReports.Engine;
    using CrystalDecisions.Shared;
    using System.Xml.Serialization;
    using System.Security.Principal;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.IO.Compression;
    using System.Drawing;
    using System.Drawing.Imaging;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon;
    using GemBox.Document;
    using OfficeOpenXml;

    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Inserts each question into QuizQuestionsTemp with QuizID 0, then inserts that question's
        /// choices and attachments under the returned question ID, tagging every row with uid. It
        /// returns true only when every insert gave an ID of 1 or more and nothing threw. Any
        /// exception is logged and becomes a false result instead of propagating to the caller.
        /// </summary>
        private bool SaveQuizQuestions(List<object> questions, HttpFileCollection files, string uid)
        {
            // err controls how far the loops get. A failed question insert breaks the outer loop
            // at once. A failed choice or attachment insert breaks only its own inner loop, and
            // the check at the top of the next question then ends the outer loop. After a failed
            // choice, that same question's attachments are still inserted.
            bool err = false;
            SqlCommand cmd = null, cmd2 = null, cmd3 = null;
            SqlConnection con = null; SqlDataReader reader = null;
            SqlCommand cmdExQ = null;

            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // One connection is opened here and shared by every insert for all questions,
                    // choices and attachments.
                    con.Open();
                    for (int i = 0; i < questions.Count; i++)
                    {
                        Dictionary<string, object> question = questions[i] as Dictionary<string, object>;
                        if (err)
                        {
                            break;
                        }
                        //Get Question Image
                        string qImage = WCF.Service.jsonObj.jsonObj.getString(question, "Image", "");
                        // The target name is a timestamp, four random digits and ".png". It is
                        // built before the code knows whether the question has an image at all.
                        string qFileName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";

                        // Files are grouped into one folder per server day, named in
                        // year-month-day form. The folder is created on first use.
                        string destPath = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "QuestionImages", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(destPath))
                        {
                            Directory.CreateDirectory(destPath);
                        }

                        // qSavePath is the web-relative path written to the database, and destPath
                        // is the matching disk path. Both end in the same file name.
                        string qSavePath = "/Uploads/QuizUploads/QuestionImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + qFileName;
                        destPath = Path.Combine(destPath, qFileName);
                        // When SaveByteArrayAsImage returns false, the incoming Image string
                        // itself is stored instead of the new file's path, so a value that cannot
                        // be saved as an image passes through unchanged. An empty Image stores "".
                        if (!string.IsNullOrEmpty(qImage))
                        { 
                            if (!Utils.SaveByteArrayAsImage(destPath, "", qImage))
                            {
                                qSavePath = qImage;
                            }
                        }
                        else
                        {
                            qSavePath = "";
                        }

                        //Question audio
                        string audioName = WCF.Service.jsonObj.jsonObj.getString(question, "AudioName", "");
                        string audioSrc = WCF.Service.jsonObj.jsonObj.getString(question, "Audio", "");
                        // Question audio is looked up by the key "Question" plus the question's
                        // zero-based index, so the third question reads "Question2". When no such
                        // file was posted, the Audio string from the JSON is kept as given.
                        HttpPostedFile fAudio = files["Question" + i];
                        if (fAudio != null)
                        {
                            // The extension comes from AudioName in the JSON, not from the posted
                            // file's own name. A server-script extension throws, and the outer
                            // catch turns that into a false result.
                            string fileExtension = Path.GetExtension(audioName);
                            if (Utils.isServerScript(fileExtension))
                            {
                                throw new Exception("Unsupported audio file type: " + fileExtension);
                            }
                            // The saved file gets a fresh timestamp-and-digits name but keeps the
                            // extension taken from AudioName.
                            string audioFileName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + fileExtension;
                            string destinationPath = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "QuestionAudio", DateTime.Now.ToString("yyyy-MM-dd"));
                            if (!Directory.Exists(destinationPath))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            audioSrc = "/Uploads/QuizUploads/QuestionAudio/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + audioFileName;
                            fAudio.SaveAs(Path.Combine(destinationPath, audioFileName));
                            if(Utils.ResizeFile(destinationPath,768))
                            {
                            }
                            else
                            {
                            }
                        }

                        //Equation Image
                        string qEquationImage = WCF.Service.jsonObj.jsonObj.getString(question, "EquationImage", "");
                        // Equation images follow the same save-or-pass-through rule as Image and
                        // share the QuestionImages day folder, each under its own generated name.
                        string qEqFileName = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";

                        string qDestPath = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "QuestionImages", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(qDestPath))
                        {
                            Directory.CreateDirectory(qDestPath);
                        }

                        string qEqSavePath = "/Uploads/QuizUploads/QuestionImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + qEqFileName;
                        qDestPath = Path.Combine(qDestPath, qEqFileName);
                        if (!string.IsNullOrEmpty(qEquationImage))
                        {
                            if (!Utils.SaveByteArrayAsImage(qDestPath, "", qEquationImage))
                            {
                                qEqSavePath = qEquationImage;
                            }
                        }
                        else
                        {
                            qEqSavePath = "";
                        }

                        //Question
                        cmd = new SqlCommand("INSERT INTO QuizQuestionsTemp(" +
                            "QuizID, Question, Type, IsActive, Grade, UID, Description, Image, Audio,QuizQuestionDifficultyLevelID,QuizQuestionOrderGroupID,QuizQuestionOrderNo,EquationImage) " +
                            "OUTPUT INSERTED.ID " +
                            "VALUES(" +
                            "0, @Question, @Type, @IsActive, @Grade, @UID, @Description, @Image, @Audio,@QuizQuestionDifficultyLevelID,@QuizQuestionOrderGroupID,@QuizQuestionOrderNo,@EquationImage)", con);
                        // QuizID is written as 0, so these rows are tied to this save only through
                        // the UID column. The OUTPUT INSERTED.ID clause makes ExecuteScalar return
                        // the new row's identity.
                        cmd.Parameters.Add(new SqlParameter("@Question", WCF.Service.jsonObj.jsonObj.getString(question, "Question", "")));
                        cmd.Parameters.Add(new SqlParameter("@Type", WCF.Service.jsonObj.jsonObj.getInt(question, "Type", 0)));
                        cmd.Parameters.Add(new SqlParameter("@IsActive", WCF.Service.jsonObj.jsonObj.getBool(question, "IsActive", false)));
                        cmd.Parameters.Add(new SqlParameter("@Grade", WCF.Service.jsonObj.jsonObj.getDouble(question, "Grade", 0)));
                        cmd.Parameters.Add(new SqlParameter("@UID", uid));
                        cmd.Parameters.Add(new SqlParameter("@Description", WCF.Service.jsonObj.jsonObj.getString(question, "Description", "")));
                        cmd.Parameters.Add(new SqlParameter("@Image", qSavePath));
                        cmd.Parameters.Add(new SqlParameter("@Audio", audioSrc));
                        cmd.Parameters.Add(new SqlParameter("@EquationImage",qEqSavePath));
                        cmd.Parameters.Add(new SqlParameter("@QuizQuestionDifficultyLevelID", WCF.Service.jsonObj.jsonObj.getInt(question, "QuizQuestionDifficultyLevelID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@QuizQuestionOrderGroupID", WCF.Service.jsonObj.jsonObj.getInt(question, "QuizQuestionOrderGroupID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@QuizQuestionOrderNo", WCF.Service.jsonObj.jsonObj.getInt(question, "QuizQuestionOrderNo", 0)));

                        // A returned ID below 1 counts as a failed insert. It stops this
                        // question's choices and attachments, and the method returns false.
                        int QuestionID = int.Parse(cmd.ExecuteScalar().ToString());
                        if (QuestionID < 1)
                        {
                            err = true;
                            break;
                        }

                        // Choices is read with "as object[]". Any other type yields null, and the
                        // Length access then throws into the catch. A missing "Choices" key throws
                        // as well. In both cases the method returns false.
                        object[] choices = question["Choices"] as object[];
                        for (int j = 0; j < choices.Length; j++)
                        {
                            Dictionary<string, object> choice = choices[j] as Dictionary<string, object>;
                            //Choice Image
                            string qImage2 = WCF.Service.jsonObj.jsonObj.getString(choice, "Image", "");
                            string qFileName2 = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";

                            string destPath2 = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "ChoiceImages", DateTime.Now.ToString("yyyy-MM-dd"));
                            if (!Directory.Exists(destPath2))
                            {
                                Directory.CreateDirectory(destPath2);
                            }

                            string qSavePath2 = "/Uploads/QuizUploads/ChoiceImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + qFileName2;
                            destPath2 = Path.Combine(destPath2, qFileName2);
                            if (!string.IsNullOrEmpty(qImage2))
                            { 
                                if (!Utils.SaveByteArrayAsImage(destPath2, "", qImage2))
                                {
                                    qSavePath2 = qImage2;
                                }

                            }
                            else
                            {
                                qSavePath2 = ""; 
                            }

                            //Choice audio
                            string audioName2 = WCF.Service.jsonObj.jsonObj.getString(choice, "AudioName", "");
                            string audioSrc2 = WCF.Service.jsonObj.jsonObj.getString(choice, "Audio", "");
                            // Choice audio uses the key "Question{i}Choice{j}", so the second
                            // choice of the first question reads "Question0Choice1".
                            HttpPostedFile fAudio2 = files["Question" + i + "Choice" + j];
                            if (fAudio2 != null)
                            {
                                string fileExtension2 = Path.GetExtension(audioName2);
                                if (Utils.isServerScript(fileExtension2))
                                {
                                    throw new Exception("Unsupported audio file type: " + fileExtension2);
                                }
                                string audioFileName2 = Utils.getTimeStamp() + Utils.getRandomNumber(4) + fileExtension2;
                                // Choice audio goes into a ChoiceAudio subfolder of QuestionAudio,
                                // again with one folder per day. The stored path on the next lines
                                // mirrors this layout.
                                string destinationPath2 = Path.Combine(new string[] { Utils.getWCFPath("Uploads", null), "QuizUploads", "QuestionAudio","ChoiceAudio", DateTime.Now.ToString("yyyy-MM-dd") });
                                if (!Directory.Exists(destinationPath2))
                                {
                                    Directory.CreateDirectory(destinationPath2);
                                }
                                audioSrc2 = "/Uploads/QuizUploads/QuestionAudio/ChoiceAudio/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + audioFileName2;
                                fAudio2.SaveAs(Path.Combine(destinationPath2, audioFileName2));
                                if(Utils.ResizeFile(destinationPath2, 768))
                                {
                                }
                                else
                                {
                                }
                            }

                            string qEquationImage2 = WCF.Service.jsonObj.jsonObj.getString(choice, "EquationImage", "");
                            string qEqFileName2 = Utils.getTimeStamp() + Utils.getRandomNumber(4) + ".png";

                            string qDestPath2 = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "ChoiceImages", DateTime.Now.ToString("yyyy-MM-dd"));
                            if (!Directory.Exists(qDestPath2))
                            {
                                Directory.CreateDirectory(qDestPath2);
                            }

                            string qEqSavePath2 = "/Uploads/QuizUploads/ChoiceImages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + qEqFileName2;
                            qDestPath2 = Path.Combine(qDestPath2, qEqFileName2);
                            if (!string.IsNullOrEmpty(qEquationImage2))
                            {
                                if (!Utils.SaveByteArrayAsImage(qDestPath2, "", qEquationImage2))
                                {
                                    qEqSavePath2 = qEquationImage2;
                                }
                            }
                            else
                            {
                                qEqSavePath2 = "";
                            }

                            // Each choice row points at its question through the QuestionID
                            // returned by the question insert above, and carries the same uid.
                            cmd2 = new SqlCommand("INSERT INTO QuizQuestionDetailsTemp(" +
                            "QuestionID, Choice, IsCorrect, Image, UID,IsEquation,Audio,EquationImage) " +
                            "OUTPUT INSERTED.ID " +
                            "VALUES(" +
                            "@QuestionID, @Choice, @IsCorrect, @Image, @UID,@IsEquation,@Audio,@EquationImage)", con);
                            cmd2.Parameters.Add(new SqlParameter("@QuestionID", QuestionID));
                            cmd2.Parameters.Add(new SqlParameter("@Choice", WCF.Service.jsonObj.jsonObj.getString(choice, "Choice", "")));
                            cmd2.Parameters.Add(new SqlParameter("@IsCorrect", WCF.Service.jsonObj.jsonObj.getBool(choice, "IsCorrect", false)));
                            cmd2.Parameters.Add(new SqlParameter("@Image", qSavePath2));
                            cmd2.Parameters.Add(new SqlParameter("@EquationImage", qEqSavePath2));
                            cmd2.Parameters.Add(new SqlParameter("@Audio", audioSrc2));
                            cmd2.Parameters.Add(new SqlParameter("@UID", uid));
                            cmd2.Parameters.Add(new SqlParameter("@IsEquation", WCF.Service.jsonObj.jsonObj.getBool(choice, "IsEquation", false)));
                            int QuestionDetailID = int.Parse(cmd2.ExecuteScalar().ToString());

                            // This break leaves only the choice loop. The err check at the top of
                            // the next question is what stops further questions.
                            if (QuestionDetailID < 1)
                            {
                                err = true;
                                break;
                            }

                            //Delay Thread for QuestionImageName
                            Thread.Sleep(1);
                        }

                        // Attachment entries only carry a name and an already-stored path, as
                        // returned by web_saveQuizQuestionAttachments, and no file is written for
                        // them here. The foreach casts each element to a dictionary, so an element
                        // of another type throws.
                        object[] attachments = question["QuestionAttachments"] as object[];

                        foreach (Dictionary<string, object> attachment in attachments)
                        {
                            string AttachName = WCF.Service.jsonObj.jsonObj.getString(attachment, "Attachment", "");
                            string AttachPath = WCF.Service.jsonObj.jsonObj.getString(attachment, "AttachmentPath", "");

                            cmd3 = new SqlCommand("INSERT INTO QuizQuestionAttachmentsTemp(" +
                            "QuestionID, Attachment,AttachmentPath , UID) " +
                            "OUTPUT INSERTED.ID " +
                            "VALUES(" +
                            "@QuestionID, @Attachment, @AttachmentPath, @UID)", con);
                            cmd3.Parameters.Add(new SqlParameter("@QuestionID", QuestionID));
                            cmd3.Parameters.Add(new SqlParameter("@Attachment", AttachName));
                            cmd3.Parameters.Add(new SqlParameter("@AttachmentPath", AttachPath));
                            cmd3.Parameters.Add(new SqlParameter("@UID", uid));
                            int ID = int.Parse(cmd3.ExecuteScalar().ToString());

                            // As with choices, this break ends only the attachment loop, and the
                            // next question's err check ends the outer loop.
                            if (ID < 1)
                            {
                                err = true;
                                break;
                            }

                            //Delay Thread for QuestionImageName
                            Thread.Sleep(1);
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller sees nothing more than a false
                // return.
                Utils.writeToErrorLog("Failed to save quiz questions: " + ex.Message);
                err = true;
            }
            finally
            {
                // disposeSQL is called once for each command variable, each time with the same
                // connection and reader.
                Utils.disposeSQL(con, cmd3, reader);
                Utils.disposeSQL(con, cmd2, reader);
                Utils.disposeSQL(con, cmd, reader);
                Utils.disposeSQL(con, cmdExQ, reader);
            }
            return !err;
        }

        /// <summary>
        /// GetFullPath resolves "." and ".." segments in both paths before comparing. Appending one
        /// separator to the base stops a sibling such as "Uploads2" from matching "Uploads". For
        /// example, a base of C:\site\Uploads becomes "C:\site\Uploads\", and
        /// C:\site\Uploads\..\web.config resolves to C:\site\web.config, which fails the test. The
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts stored answers to any question of the quiz. QuizID 0, which is a quiz not yet
        /// saved, returns false without a query. On any exception the error is logged and false is
        /// returned, so the caller goes ahead as if there were no submissions.
        /// </summary>
        private bool QuizHasSubmissions(int QuizID)
        {
            SqlConnection con = null; SqlDataReader reader = null; SqlCommand cmd = null;

            if (QuizID == 0) { return false; }

            bool HasSubmission = false;
            try
            {
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    string mQuery = @"SELECT COUNT(qa.ID) FROM QuizQuestionAnswers qa INNER JOIN QuizQuestions qq
                                ON qa.QuestionID = qq.ID
                                WHERE qq.QuizID = @QuizID";

                    cmd = new SqlCommand(mQuery, con);
                    cmd.Parameters.Add(new SqlParameter("@QuizID", QuizID));
                    con.Open();

                    int coutSub = int.Parse(cmd.ExecuteScalar().ToString());

                    con.Close();

                    HasSubmission = coutSub > 0 ? true : false;
                }
            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog("QuizHasSubmissions: " + ex.Message);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }

            return HasSubmission;
        }

        /// <summary>
        /// Requires an authenticated session, and otherwise returns the session-error response. It
        /// saves each posted file under the QuestionAttachments day folder and returns one entry
        /// per file with AttachmentID 0, the display name and the stored web path. With no files,
        /// Result is left unset.
        /// </summary>
        public Stream web_saveQuizQuestionAttachments()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response); return Utils.json(response);
            }

            SqlConnection con = null; SqlDataReader reader = null; SqlCommand cmd = null;
            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;
                Dictionary<string, object> parameters = Utils.parseObject(WCF.Service.jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                List<object> results = new List<object>();
                Dictionary<string, object> attachment = null;
                if (files != null && files.Count > 0)
                {
                    // Enumerating an HttpFileCollection yields the form keys, and files[fileName]
                    // fetches the file posted under that key. The names used below come from
                    // file.FileName.
                    foreach (String fileName in files)
                    {
                        attachment = new Dictionary<string, object>();
                        HttpPostedFile file = files[fileName];

                        string destPath = Path.Combine(Utils.getWCFPath("Uploads", null), "QuizUploads", "QuestionAttachments", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(destPath))
                        {
                            Directory.CreateDirectory(destPath);
                        }

                        // The extension runs from the last '.' of the uploaded name and includes
                        // the dot, so "notes.v2.pdf" gives ".pdf". A name with no dot makes
                        // LastIndexOf return -1, Substring throws, and handleException reports it.
                        string extension = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        if (Utils.isServerScript(extension))
                        {
                            throw new Exception("Unsupported attachment file type: " + extension);
                        }
                        // The stored name is the current time down to ten-thousandths of a second
                        // plus the extension. "hh" is the 12-hour clock.
                        string currentFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + extension;

                        string destPathDB = "/Uploads/QuizUploads/QuestionAttachments/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + currentFileName;
                        destPath = Path.Combine(destPath, currentFileName);
                        file.SaveAs(destPath);
                        if(Utils.ResizeFile(destPath, 768))
                        {
                        }
                        else
                        {
                        }

                        attachment["AttachmentID"] = 0;
                        // web_saveQuiz splits the DeletedAttachments text on ';' and then on ',',
                        // so a display name containing either character would shift the fields it
                        // reads.
                        attachment["Attachment"] = file.FileName.Replace(",", "").Replace(";", "");
                        attachment["AttachmentPath"] = destPathDB;
                        results.Add(attachment);

                        //Delay Thread for AttachmentName
                        Thread.Sleep(1);
                    }
                    response.Result = results;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005064", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// The order matters here. The submission check runs first, then the questions are written,
        /// and only then is the quiz procedure called. A failed question save throws before
        /// web_Save_Quiz runs, and file cleanup happens only when the response carries no error.
        /// </summary>
        public Stream web_saveQuiz()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response); return Utils.json(response);
            }

            SqlConnection con = null; SqlDataReader reader = null; SqlCommand cmd = null;
            SqlCommand cmdNotifications = null;
            SqlDataReader readerNotifications = null;
            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;
                Dictionary<string, object> parameters = Utils.parseObject(WCF.Service.jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                #region Check
                // An existing quiz with stored answers gets ErrorNumber -1 and nothing is saved.
                // An ID of 0 skips the check.
                if (QuizHasSubmissions(WCF.Service.jsonObj.jsonObj.getInt(parameters, "ID", 0)))
                {
                    response.Error = true;
                    response.ErrorNumber = -1;
                    response.Result = "This quiz has submissions and cannot be updated";
                    return Utils.json(response);
                }
                #endregion


                // The values are joined as raw strings with no separators, ahead of the timestamp.
                // SchoolID "1", TeacherID "23", ClassID "4", SectionID "5" and SubjectID "6" give
                // "123456" followed by the timestamp. A missing value contributes "0".
                string UID = string.Format("{0}{1}{2}{3}{4}{5}",
                WCF.Service.jsonObj.jsonObj.getString(parameters, "SchoolID", "0"),
                WCF.Service.jsonObj.jsonObj.getString(parameters, "TeacherID", "0"),
                WCF.Service.jsonObj.jsonObj.getString(parameters, "ClassID", "0"),
                WCF.Service.jsonObj.jsonObj.getString(parameters, "SectionID", "0"),
                WCF.Service.jsonObj.jsonObj.getString(parameters, "SubjectID", "0"),
                Utils.getTimeStamp()
                );

                // This default is used when DueDate is absent or empty, and it passes through
                // getSQLDate like a real date.
                string DueDate = "01/01/1900";
                string Attachments = "";
                Dictionary<string, string> Renames = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(WCF.Service.jsonObj.jsonObj.getString(parameters, "DueDate", "")))
                {
                    DueDate = WCF.Service.jsonObj.jsonObj.getString(parameters, "DueDate", "");
                }

                // When EnableQuizApproval is on, Approved comes from the request with a default of
                // 0. When it is off, every quiz is saved as approved (1).
                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                int Approved = 0;
                if (WCF.Service.jsonObj.jsonObj.getBool(systemParameters, "EnableQuizApproval", false))
                {
                    Approved = WCF.Service.jsonObj.jsonObj.getInt(parameters, "Approved", 0);
                }
                else
                {
                    Approved = 1;
                }

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // This connection serves the quiz procedure only. SaveQuizQuestions opens its
                    // own, so the question rows are written on a separate connection before
                    // web_Save_Quiz runs.
                    con.Open();

                    List<object> questions = Utils.parseObjectList(
                        WCF.Service.jsonObj.jsonObj.getString(parameters, "Questions", "[]"));

                    // A false result throws. handleException then reports code 3-quz-001001, and
                    // the quiz procedure is not called.
                    if (!SaveQuizQuestions(questions, files, UID))
                    {
                        throw new Exception("Could not save quiz questions");
                    }

                    cmd = new SqlCommand("web_Save_Quiz", con);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", WCF.Service.jsonObj.jsonObj.getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", WCF.Service.jsonObj.jsonObj.getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DueDate", Utils.getSQLDate(DueDate.ToString())));
                    cmd.Parameters.Add(new SqlParameter("@Duration", WCF.Service.jsonObj.jsonObj.getInt(parameters, "Duration", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromTime", WCF.Service.jsonObj.jsonObj.getString(parameters, "FromTime", "00:00")));
                    cmd.Parameters.Add(new SqlParameter("@ToTime", WCF.Service.jsonObj.jsonObj.getString(parameters, "ToTime", "00:00")));
                    cmd.Parameters.Add(new SqlParameter("@Grade", WCF.Service.jsonObj.jsonObj.getFloat(parameters, "Grade", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Link", WCF.Service.jsonObj.jsonObj.getString(parameters, "Link", "")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", Attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", WCF.Service.jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", Approved));
                    cmd.Parameters.Add(new SqlParameter("@UID", UID));
                    cmd.Parameters.Add(new SqlParameter("@RandomArrangeQuestions", WCF.Service.jsonObj.jsonObj.getBool(parameters, "RandomArrangeQuestions", false)));
                    cmd.Parameters.Add(new SqlParameter("@RandomArrangeAnswers", WCF.Service.jsonObj.jsonObj.getBool(parameters, "RandomArrangeAnswers", false)));
                    cmd.Parameters.Add(new SqlParameter("@MultiForms", WCF.Service.jsonObj.jsonObj.getBool(parameters, "MultiForms", false)));
                    cmd.Parameters.Add(new SqlParameter("@QuizNotes", WCF.Service.jsonObj.jsonObj.getString(parameters, "QuizNotes", "")));
                    cmd.Parameters.Add(new SqlParameter("@StrCustomSectionsDetails", WCF.Service.jsonObj.jsonObj.getString(parameters, "StrCustomSectionsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomSectionItems", WCF.Service.jsonObj.jsonObj.getString(parameters, "DeletedCustomSectionItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CustomSections", WCF.Service.jsonObj.jsonObj.getBool(parameters, "CustomSections", false)));
                    cmd.Parameters.Add(new SqlParameter("@StrCustomStudentsDetails", WCF.Service.jsonObj.jsonObj.getString(parameters, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudentsItems", WCF.Service.jsonObj.jsonObj.getString(parameters, "DeletedCustomStudentsItems", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // ShowInCalendar defaults to 1 when absent, unlike the boolean flags around
                    // it, which default to false.
                    cmd.Parameters.Add(new SqlParameter("@ShowInCalendar", WCF.Service.jsonObj.jsonObj.getInt(parameters, "ShowInCalendar", 1)));
                    cmd.Parameters.Add(new SqlParameter("@GroupUID", WCF.Service.jsonObj.jsonObj.getString(parameters, "GroupUID", "")));
                    cmd.Parameters.Add(new SqlParameter("@IncludeInGradeBook", WCF.Service.jsonObj.jsonObj.getBool(parameters, "IncludeInGradeBook", false)));
                    cmd.Parameters.Add(new SqlParameter("@SubSubjectID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SubSubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ExamID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "ExamID", 0)));
                    

                    // The procedure's first column of the first row is parsed as an int. A value
                    // below 1 is handed back to the caller as ErrorNumber.
                    int QuizID = int.Parse(cmd.ExecuteScalar().ToString());
                    if (QuizID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = QuizID;
                        response.Result = "Could not save Quiz";
                    }
                    else
                    {
                        response.Result = QuizID;
                        // Notifications go out only when EnableQuizNotifications is on and the
                        // quiz is approved (Approved 1).
                        if (WCF.Service.jsonObj.jsonObj.getBool(systemParameters, "EnableQuizNotifications", false) && Approved == 1)
                        {
                            //Send notifications
                            try
                            {
                                // The thread runs after the response is built and is not awaited.
                                // Errors inside it are only logged. The surrounding try catches
                                // only a failure to create or start the thread.
                                new Thread(() =>
                                {
                                    try
                                    {
                                    using (SqlConnection conNotifications = Utils.getConnection(CONN_MAIN))
                                    {
                                        conNotifications.Open();

                                        PushNotification notification = new PushNotification();
                                        notification.Title = "New Quiz";
                                        notification.Message = "A new quiz has been added";
                                        notification.Data = new Dictionary<string, object>() { { "NotificationID", 0 } };
                                        string baseMessage = notification.Message;

                                        string q2 = "web_DeviceTokensWithBadges";
                                        cmdNotifications = new SqlCommand(q2, conNotifications);
                                        // A CommandTimeout of 0 lets this query wait without a
                                        // time limit.
                                        cmdNotifications.CommandTimeout = 0;
                                        cmdNotifications.CommandType = CommandType.StoredProcedure;
                                        cmdNotifications.Parameters.Add(new SqlParameter("@SchoolID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@ClassID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                                        cmdNotifications.Parameters.Add(new SqlParameter("@SectionID", WCF.Service.jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                                        readerNotifications = cmdNotifications.ExecuteReader();

                                        // Each row is one device. The same notification object is
                                        // reused, with Badge and Message overwritten per row, so
                                        // each push carries that row's badge, school name and
                                        // class name appended to the base message.
                                        while (readerNotifications.Read())
                                        {
                                            notification.Badge = WCF.Service.jsonObj.jsonObj.getInt(readerNotifications, "Badge", 0);
                                            notification.Message = baseMessage + Environment.NewLine + "School: " + WCF.Service.jsonObj.jsonObj.getString(readerNotifications, "SchoolName", "") + Environment.NewLine + "Class: " + WCF.Service.jsonObj.jsonObj.getString(readerNotifications, "ClassName", "");
                                            PushDevice device = new PushDevice();
                                            device.Platform = PushDevice.GetPlatform(WCF.Service.jsonObj.jsonObj.getString(readerNotifications, "Platform", ""));
                                            device.Token = WCF.Service.jsonObj.jsonObj.getString(readerNotifications, "Token", "");
                                            PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
                                        }
                                        readerNotifications.Close();
                                        conNotifications.Close();
                                    }
                                    }
                                    catch (Exception threadEx)
                                    {
                                        Utils.writeToErrorLog("Failed to send quiz notifications: " + threadEx.Message);
                                    }
                                }).Start();
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }

                    con.Close();
                }

                // File cleanup runs only after a save without error. Every failure during it is
                // swallowed.
                if (!response.Error)
                {
                    //Rename Files
                    try
                    {
                        foreach (string oldFile in Renames.Keys)
                        {
                            File.Move(oldFile, Renames[oldFile]);
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {
                        //Delete files
                        string[] deleted = WCF.Service.jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "").Split(';');
                        foreach (string file in deleted)
                        {
                            try
                            {
                                string relativePath = file.Split(',')[1];
                                if (!string.IsNullOrEmpty(relativePath))
                                {
                                    // The relative path is mapped to a disk path, and the file is
                                    // deleted only when IsInsideFolder confirms that the resolved
                                    // path lies under the Uploads folder.
                                    string fullPath = Utils.getWCFPath(relativePath);
                                    if (IsInsideFolder(fullPath, Utils.getWCFPath("Uploads", null)))
                                    { File.Delete(fullPath); }
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-quz-001001", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, reader);
            }
            return Utils.json(response);
        }
    }
}
