/*
 * Serves the GreetingService operations for assignment annotation slides, conversation replies,
 * conversation badges and a test push notification. Each operation parses its Args string with
 * Utils.parseObject, does its SQL or file work on a connection from
 * Utils.getConnection(CONN_MAIN), fills a Response and returns it through Utils.json. The
 * annotation operations share one folder layout: an attachment stored at X/name.ext has its slide
 * images in X/Annotations/name/. annotation_getSlides creates and registers those images,
 * annotation_saveAnnotation overwrites them with edited image data, and
 * annotation_web_getTeacherAnnotations only lists them, so that folder must already exist for the
 * listing to succeed.
 */
namespace WCF.Service
{
    using CrystalDecisions.CrystalReports.Engine;
    using CrystalDecisions.Shared;
    using WCF.Service.jsonObj;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.Web;
    using System.Web.Configuration;
    using System.Xml.Serialization;

    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Every method here passes this value to Utils.getConnection, so the connection is chosen
        /// by the host's machine name; as a public static field, reassigning it changes the target
        /// for all later calls.
        /// </summary>
        public static string CONN_MAIN = Environment.MachineName;

        private static short encrKey = 105;
        private class BBBServer
        {
            public string name;
            public string url;
            public string key;
            public int numberOfUsers;

            /// <summary>
            /// Builds a lowercase SHA-1 hex digest of data followed directly by secret, so the
            /// order of the two strings matters.
            /// </summary>
            public static String getCheckSUM(string data, String secret)
            {
                string hash = "";
                using (SHA1 sha1 = SHA1.Create())
                {
                    // The two strings are joined before hashing, so data "ab" with secret "c"
                    // hashes the same as data "a" with secret "bc".
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data + secret);
                    byte[] result = sha1.ComputeHash(bytes);
                    // BitConverter renders the 20 hash bytes as "A1-B2-..." pairs, and removing
                    // the dashes leaves 40 uppercase hex characters, which the return lowercases.
                    hash = BitConverter.ToString(result).Replace("-", string.Empty);
                }


                return hash.ToLower();
            }
        }

        public class _parent
        {
            public int ID;
            public string Code;
            public string Name;
            public string NationalNumber;
            public string ForeignIdentificationNumber;
            public string PassportNo;
            public string GuardianName;
            public string GuardianNationalNo;
            public string City;
            public string Area;
            public string Street;
            public string Building;
            public string Apartment;
            public string Mobile;
            public string Email;
            public string SignDate;
            public string CurrentSchool;
            public int CurrentSchoolID;
            public string Schools;
            public List<_student> Students;
            public List<_document> Documents;

            /// <summary>
            /// Flattens the scalar fields into a dictionary for JSON output; the Students and
            /// Documents lists are not included.
            /// </summary>
            public Dictionary<string, object> toJSON()
            {
                return new Dictionary<string, object>
                {
                    { "ID", ID},
                    { "Code", Code },
                    { "Name", Name },
                    { "NationalNumber", NationalNumber },
                    { "ForeignIdentificationNumber", ForeignIdentificationNumber },
                    { "PassportNo", PassportNo },
                    { "GuardianName", GuardianName },
                    { "GuardianNationalNo", GuardianNationalNo },
                    { "City", City },
                    { "Area", Area },
                    { "Street", Street },
                    { "Building", Building },
                    { "Apartment", Apartment },
                    { "Mobile", Mobile },
                    { "Email", Email },
                    { "SignDate", SignDate },
                    { "CurrentSchool", CurrentSchool },
                    { "CurrentSchoolID", CurrentSchoolID },
                    { "Schools", Schools }
                };
            }
        }

        public class _student
        {
            public string Name;
            public string NationalNo;
            public string SchoolName;
            public string ClassName;
            public int SchoolID;

            /// <summary>
            /// Flat dictionary of the five fields, with the keys matching the field names.
            /// </summary>
            public Dictionary<string, object> toJSON()
            {
                return new Dictionary<string, object>
                {
                    { "Name", Name},
                    { "NationalNo", NationalNo },
                    { "SchoolName", SchoolName },
                    { "ClassName", ClassName },
                    { "SchoolID", SchoolID }
                };
            }
        }

        public class _document
        {
            public string Path;
        }

        /// <summary>
        /// Looks up one StudentAssignments row by the "ID" argument, makes sure its attachment has
        /// slide images in the Annotations folder, and returns one entry per image. Images are
        /// produced only when the folder is empty; in that case the annotation rows are also
        /// replaced in the database. Otherwise the existing images are listed and the database is
        /// left as it is.
        /// </summary>
        public Stream annotation_getSlides(string Args)
        {
            Response response = new Response();
            SqlConnection dbConn = null;
            SqlCommand dbCommand = null;
            SqlDataReader dbReader = null;
            Dictionary<string, object> dbAssignmentResult = null;
            var slides = new List<object>();
            // Becomes true when the slide folder already held files, which makes the database step
            // below skip its delete and inserts.
            var didReadAnnotation = false;
            try
            {
                var parameters = Utils.parseObject(Args);
                using (dbConn = Utils.getConnection(CONN_MAIN))
                {
                    dbConn.Open();
                    dbCommand = new SqlCommand("SELECT * FROM StudentAssignments WHERE ID = @ID", dbConn);
                    dbCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    dbReader = dbCommand.ExecuteReader();
                    // If several rows were returned, only the last one read survives in
                    // dbAssignmentResult; with no row it stays null and an empty slide list is
                    // returned.
                    while (dbReader.Read())
                    {
                        dbAssignmentResult = new Dictionary<string, object>();
                        dbAssignmentResult["ID"] = jsonObj.jsonObj.getInt(dbReader, "ID", 0);
                        dbAssignmentResult["FileName"] = jsonObj.jsonObj.getString(dbReader, "Attachment", "");
                        dbAssignmentResult["FilePath"] = jsonObj.jsonObj.getString(dbReader, "AttachmentPath", "");
                    }
                    dbReader.Close();
                    dbConn.Close();
                }

                // Fetch assignment
                if (dbAssignmentResult != null)
                {
                    // Source file
                    string filePath = jsonObj.jsonObj.getString(dbAssignmentResult, "FilePath", "");
                    // Utils.getWCFPath turns the stored relative path into the file system path
                    // used for FileInfo and the copy or conversion.
                    string fileAbsolutePath = Utils.getWCFPath(filePath);
                    FileInfo fileInfo = new FileInfo(fileAbsolutePath);

                    // Convert file to imafges
                    string fileExtension = fileInfo.Extension;
                    // For an AttachmentPath of "Uploads/A/report.pdf" this gives fileName
                    // "report", uploadPath "Uploads/A" and imageFilesPath
                    // "Uploads/A/Annotations/report/".
                    string fileName = fileInfo.Name.Replace(fileExtension, "");
                    // A path without any "/" makes LastIndexOf return -1, and Substring then
                    // throws, which reaches the general catch.
                    string uploadPath = filePath.Substring(0, filePath.LastIndexOf("/"));
                    string imageFilesPath = uploadPath + "/Annotations/" + fileName + "/";
                    string imageFilesAbsolutePath = Utils.getWCFPath(imageFilesPath);
                    // CreateDirectory does nothing if the folder exists, so the emptiness test
                    // below decides between first use and reuse.
                    Directory.CreateDirectory(imageFilesAbsolutePath);
                    // An empty folder means no slides were produced yet, so this branch creates
                    // them once and later calls reuse the files.
                    if (Directory.EnumerateFiles(imageFilesAbsolutePath).Count() == 0)
                    {
                        switch (fileExtension.ToLower())
                        {
                            case ".png":
                            case ".jpg":
                            case ".jpeg":
                            case ".bmp":
                                // An image attachment becomes a single slide named with a "1-"
                                // prefix and a lowercased extension, for example "1-photo.jpg".
                                File.Copy(fileAbsolutePath, Path.Combine(imageFilesAbsolutePath, $"1-{fileName}{fileExtension.ToLower()}"));
                                break;
                            default:
                                DocumentConverter documentConverter = new DocumentConverter();
                                // Other file types go to DocumentConverter, which writes its
                                // images into the slide folder; a reported error becomes an
                                // ApplicationException and is returned with error number 500 and
                                // the converter's message.
                                ConvertResult convertResult = documentConverter.ConvertDocument(fileAbsolutePath, imageFilesAbsolutePath);
                                if (convertResult.Error)
                                {
                                    throw new ApplicationException(convertResult.Result);
                                }
                                break;
                        }
                    }
                    else
                    {
                        didReadAnnotation = true;
                    }

                    // Resolve slides
                    var annotationExtensions = new string[] { ".png", ".jpg", ".jpeg", ".bmp" };
                    var originalAssignmentImages = new DirectoryInfo(imageFilesAbsolutePath);
                    // The query is lazy: it is evaluated here for the response and again in the
                    // insert loop, rescanning the folder each time. The extension test is
                    // case-sensitive against lowercase values, and files with "-edited" in the
                    // name are excluded. Names sort as strings, so "10-x" comes before "2-x".
                    var imageSlides = originalAssignmentImages.EnumerateFiles()
                                                .Where(f => annotationExtensions.Contains(f.Extension) && !f.Name.Contains("-edited"))
                                                .OrderBy(f => f.Name); // Sorting is needed
                    foreach (var slide in imageSlides)
                    {
                        // Refine image names
                        string friendlyImageName = slide.Name;
                        string imageExtension = slide.Extension;
                        friendlyImageName = friendlyImageName.Replace(imageExtension, "");

                        // Collect slides
                        slides.Add(new Dictionary<string, object>
                        {
                            { "ID", 1 },
                            { "FilePath", imageFilesPath + "/" + friendlyImageName + imageExtension },
                            { "ImageURL", imageFilesPath + "/" + friendlyImageName + imageExtension }
                        });
                    }

                    // Save in DB
                    if (!didReadAnnotation)
                    {
                        bool roolBack = false;
                        using (dbConn = Utils.getConnection(CONN_MAIN))
                        {
                            dbConn.Open();
                            // Delete and inserts run in one transaction, so a failed insert leaves
                            // the earlier annotation rows in place.
                            using (SqlTransaction sqlTransaction = dbConn.BeginTransaction(IsolationLevel.ReadUncommitted))
                            {
                                // Existing rows for this assignment are removed first so the
                                // inserts replace them rather than adding to them.
                                dbCommand = new SqlCommand("DELETE FROM StudentAssignmentAnnotations WHERE MasterID = @MasterID", dbConn, sqlTransaction);
                                dbCommand.Parameters.Add(new SqlParameter("@MasterID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                                dbCommand.ExecuteNonQuery();
                                // Inserts one row per slide image, storing the file name and the
                                // relative path under imageFilesPath.
                                foreach (var slide in imageSlides)
                                {
                                    dbCommand = new SqlCommand("INSERT INTO StudentAssignmentAnnotations(MasterID, Attachment, AttachmentPath) VALUES(@MasterID, @Attachment, @AttachmentPath)", dbConn, sqlTransaction);
                                    dbCommand.Parameters.Add(new SqlParameter("@MasterID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                                    dbCommand.Parameters.Add(new SqlParameter("@Attachment", slide.Name));
                                    dbCommand.Parameters.Add(new SqlParameter("@AttachmentPath", imageFilesPath + "/" + slide.Name));
                                    var cmdResult = dbCommand.ExecuteNonQuery();
                                    // An insert that affects no row rolls back the whole set, and
                                    // the ApplicationException below turns this into a 500 error
                                    // carrying that message.
                                    if (cmdResult < 1)
                                    {
                                        roolBack = true;
                                        sqlTransaction.Rollback();
                                        break;
                                    }
                                }
                                if (roolBack)
                                {
                                    sqlTransaction.Dispose();
                                    throw new ApplicationException("An error occurred while saving the records");
                                }
                                sqlTransaction.Commit();
                                sqlTransaction.Dispose();
                            }
                            dbConn.Close();
                        }
                    }
                }

                // Outut result
                response.Result = slides;
            }
            catch (ApplicationException ex)
            {
                // Expected failures raised in this method report their message directly with error
                // number 500 instead of going through Utils.handleException.
                response.Error = true;
                response.ErrorNumber = 500;
                response.Result = ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception is handed to Utils.handleException together with this
                // method's code string, which fills the response.
                Utils.handleException(ex, "1-annt-001001", response);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Takes a "Slides" JSON array string and, for each slide that passes the path checks,
        /// writes the slide's DataURL image over its existing file. The result echoes each slide
        /// together with the paths computed for it and whether the file was written.
        /// </summary>
        public Stream annotation_saveAnnotation(string Args)
        {
            Response response = new Response();
            try
            {
                var parameters = Utils.parseObject(Args);
                // A missing "Slides" value defaults to "[]", giving an empty list and an empty
                // result.
                var slides = Utils.parseObjectList(jsonObj.jsonObj.getString(parameters, "Slides", "[]"));
                var savingRersponse = new List<object>();
                foreach (Dictionary<string, object> slide in slides)
                {
                    string filePath = jsonObj.jsonObj.getString(slide, "FilePath", "");
                    string fileAbsolutePath = Utils.getWCFPath(filePath);
                    FileInfo fileInfo = new FileInfo(fileAbsolutePath);
                    string directoryPath = fileInfo.Directory.FullName;
                    string fileName = fileInfo.Name;
                    string fileExtension = fileInfo.Extension;
                    fileName = fileName.Replace(fileExtension, "");
                    // The name is rebuilt from its parts, so "1-report.png" gives "1-report" plus
                    // ".png", and the write targets the same file it came from.
                    var newFileName = fileName + fileExtension;
                    var newFileAbsolutePath = Path.Combine(directoryPath, newFileName);
                    var savedToLocal = false;
                    // Writing happens only for a path accepted by isWithinBaseFolder, containing
                    // an /Annotations/ segment after backslashes are turned into slashes, and
                    // ending in one of the four image extensions, compared in lowercase.
                    if (isWithinBaseFolder(filePath) && filePath.Replace('\\', '/').Contains("/Annotations/") && new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(fileExtension.ToLower()))
                    {
                        // Utils.SaveByteArrayAsImage receives the target path and the slide's
                        // DataURL string, and its boolean result is passed back as didSaveFile.
                        savedToLocal = Utils.SaveByteArrayAsImage(newFileAbsolutePath, "", jsonObj.jsonObj.getString(slide, "DataURL", ""));
                    }
                    // Slides that fail the checks are still listed, with didSaveFile false, so the
                    // caller gets one entry per input slide.
                    savingRersponse.Add(new Dictionary<string, object>
                    {
                        { "SlideID", jsonObj.jsonObj.getString(slide, "ID", "0") },
                        { "SlidePath", jsonObj.jsonObj.getString(slide, "FilePath", "") },
                        { "SlideImage", jsonObj.jsonObj.getString(slide, "ImageURL", "") },
                        { "fileAbsolutePath", fileAbsolutePath },
                        { "fileName", fileName },
                        { "extension", fileExtension },
                        { "newFileName", newFileName },
                        { "fileDirectory", directoryPath },
                        {"didSaveFile", savedToLocal}
                    });
                }
                response.Result = savingRersponse;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-annt-001002", response);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Accepts only relative paths without a ".."-style segment, for use before a client path
        /// is turned into a file system path.
        /// </summary>
        private static bool isWithinBaseFolder(string path)
        {
            // A colon rules out drive letters and URI schemes, and a leading double slash or
            // double backslash rules out network-share forms.
            if (string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0 || path.StartsWith("//") || path.StartsWith("\\\\"))
            {
                return false;
            }
            // Each segment split on either slash is checked: "a/../b" has the segment ".." and is
            // rejected, "a/. ./b" trims to nothing and is rejected, while "a/..b/c" trims to "b"
            // and passes.
            return !path.Split('/', '\\').Any(s => s.Contains("..") && s.Trim(' ', '.').Length == 0);
        }

        /// <summary>
        /// Finds the student's attachment for an assignment and lists the slide images already
        /// stored in its Annotations folder, without creating or converting anything.
        /// </summary>
        public Stream annotation_web_getTeacherAnnotations(string Args)
        {
            Response response = new Response();

            var slides = new List<object>();
            Dictionary<string, object> slide = null;
            SqlConnection dbConn = null;
            SqlCommand dbCommand = null;
            SqlDataReader dbReader = null;
            try
            {
                var parameters = Utils.parseObject(Args);
                var fileName = "";
                var filePath = "";
                using (dbConn = Utils.getConnection(CONN_MAIN))
                {
                    dbConn.Open();
                    dbCommand = new SqlCommand("SELECT * FROM StudentAssignments WHERE AssignmentID = @AssignmentID AND StudentID = @StudentID", dbConn);
                    dbCommand.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(parameters, "AssignmentID", 0)));
                    dbCommand.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(parameters, "StudentID", 0)));
                    dbReader = dbCommand.ExecuteReader();
                    // With several matching rows, the last one read provides the file name and
                    // path.
                    while (dbReader.Read())
                    {
                        fileName = jsonObj.jsonObj.getString(dbReader, "Attachment", "");
                        filePath = jsonObj.jsonObj.getString(dbReader, "AttachmentPath", "");
                    }
                    dbReader.Close();
                    dbConn.Close();
                }

                // No attachment path means an empty slide list is returned.
                if (!string.IsNullOrEmpty(filePath))
                {
                    string uploadPath = filePath.Substring(0, filePath.LastIndexOf("/"));
                    string fileAbsolutePath = Utils.getWCFPath(filePath);
                    FileInfo fileInfo = new FileInfo(fileAbsolutePath);
                    // Unlike annotation_getSlides, this folder path has no trailing slash.
                    string imageFilesPath = uploadPath + "/Annotations/" + fileInfo.Name.Replace(fileInfo.Extension, "");

                    // Resolve slides
                    var annotationExtensions = new string[] { ".png", ".jpg", ".jpeg", ".bmp" };
                    // EnumerateFiles throws if the folder was never created, and that failure
                    // reaches Utils.handleException.
                    var annotationImages = new DirectoryInfo(Utils.getWCFPath(imageFilesPath));
                    var imageSlides = annotationImages.EnumerateFiles()
                                                .Where(f => annotationExtensions.Contains(f.Extension) && !f.Name.Contains("-edited"))
                                                .OrderBy(f => f.Name); // Sorting is needed

                    // Slides are numbered from 1 in the sorted order, so the third image gets
                    // FileName "3-" followed by the attachment's name.
                    int i = 1;
                    foreach (var image in imageSlides)
                    {
                        // Refine image names
                        string friendlyImageName = image.Name;
                        slide = new Dictionary<string, object>();
                        slide["FileName"] = i + "-" + fileName;
                        slide["FilePath"] = imageFilesPath + "/" + friendlyImageName;
                        slide["ImageURL"] = imageFilesPath + "/" + friendlyImageName;
                        slides.Add(slide);
                        i++;
                    }
                }
                response.Result = slides;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-annt-001003", response);
            }
            finally
            {
                // Utils.disposeSQL receives the connection, command and reader on every exit,
                // including after a failure.
                Utils.disposeSQL(dbConn, dbCommand, dbReader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves a conversation message through a stored procedure, then reads back the saved row
        /// from the student or parent detail view, using the procedure's scalar result as its ID.
        /// </summary>
        public Stream communication_saveConversationReply(string Args)
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            var result = new Dictionary<string, object>();
            try
            {
                var parameters = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("garnevo_comm_SaveConversation", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(parameters, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(parameters, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(parameters, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(parameters, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(parameters, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(parameters, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(parameters, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@NoteID", jsonObj.jsonObj.getInt(parameters, "NoteID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageLimit", jsonObj.jsonObj.getInt(parameters, "MessageLimit", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // The procedure's first returned value is parsed as an int; if it returns no
                    // row, ExecuteScalar gives null and the ToString call throws into the catch.
                    int resultCode = int.Parse(cmd.ExecuteScalar().ToString());
                    // A negative code is treated as failure and returned as the ErrorNumber.
                    if (resultCode < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = resultCode;
                        response.Result = "Could not save reply";
                    }
                    else
                    {
                        // A nonzero StudentID takes precedence over ParentID; when both are zero
                        // no view is read and the result is an empty dictionary.
                        if (!jsonObj.jsonObj.getInt(parameters, "StudentID", 0).Equals(0))
                        {
                            cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationDetails_Students WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", resultCode));
                            reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object fieldValue = reader.GetValue(i);
                                    // Only values of type DateTime are formatted, as
                                    // day/month/year with 24-hour time; other values, DBNull
                                    // included, are passed through as read.
                                    if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        result[reader.GetName(i)] = String.Format("{0:dd/MM/yyyy HH:mm}", fieldValue);
                                    }
                                    else
                                    {
                                        result[reader.GetName(i)] = fieldValue;

                                    }
                                }
                            }
                            reader.Close();
                        }
                        else if (!jsonObj.jsonObj.getInt(parameters, "ParentID", 0).Equals(0))
                        {
                            cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationDetails_Parents WHERE ID = @ID", conn);
                            cmd.Parameters.Add(new SqlParameter("@ID", resultCode));
                            reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object fieldValue = reader.GetValue(i);
                                    if (fieldValue.GetType().Equals(DateTime.Now.GetType()))
                                    {
                                        result[reader.GetName(i)] = String.Format("{0:dd/MM/yyyy HH:mm}", fieldValue);
                                    }
                                    else
                                    {
                                        result[reader.GetName(i)] = fieldValue;

                                    }
                                }
                            }
                            reader.Close();
                        }
                        response.Result = result;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Calls the badge-update procedure with the conversation, participant IDs, sender flags
        /// and current user, and returns the procedure's result code.
        /// </summary>
        public Stream communication_updateConversationBadge(string Args)
        {
            Response response = new Response();

            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                var parameters = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("garnevo_comm_UpdateConversationBadge", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ConversationID", jsonObj.jsonObj.getInt(parameters, "ConversationID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(parameters, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(parameters, "ParentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FromStudent", jsonObj.jsonObj.getBool(parameters, "FromStudent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromParent", jsonObj.jsonObj.getBool(parameters, "FromParent", false)));
                    cmd.Parameters.Add(new SqlParameter("@FromTeacher", jsonObj.jsonObj.getBool(parameters, "FromTeacher", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    // A negative result is reported as an error carrying that code; zero or above
                    // becomes the response's Result.
                    int resultCode = int.Parse(cmd.ExecuteScalar().ToString());
                    if (resultCode < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = resultCode;
                        response.Result = "Could not update badge";
                    }
                    else
                    {
                        response.Result = resultCode;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Sends one fixed test notification to a single device token through the "default"
        /// PushNotifications instance; with no try block here, exceptions leave the operation
        /// instead of filling the response.
        /// </summary>
        public Stream testPush(string platform, string token)
        {
            Response response = new Response();
            PushNotification notification = new PushNotification();
            notification.Title = "Test";
            notification.Message = "Test Notification";


            PushDevice device = new PushDevice();
            device.Token = token;
            device.Platform = PushDevice.GetPlatform(platform);
            // The platform string is converted by PushDevice.GetPlatform, and the send call's
            // return value becomes the Result.
            response.Result = PushNotifications.GetInstance("default").SendPushNotificationToDevice(notification, device, "default");
            return Utils.json(response);
        }
    }
}
