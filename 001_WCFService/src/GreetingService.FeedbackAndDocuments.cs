/*
 * Provides authenticated JSON endpoints for a school system: saving feedback records and their
 * replies, listing a father's children with their documents, and editing a user's profile. Every
 * public method first checks the session through authentication.AuthenticateUser, and on failure
 * returns the session-error response without touching the database. The two save methods parse the
 * Args JSON into a dictionary, pass its fields to a stored procedure and read back one integer.
 * web_getFatherChildren lists a father's students and calls getStudentDocuments once per student
 * to nest their documents. updateProfile takes a multipart upload, stores the photo and updates
 * the parent, student or teacher row. For parents and students it then runs follow-up steps, each
 * only if the previous one changed a row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web;
using WCF.Service.jsonObj;
using RestSharp;

namespace WCF.Service
{
    public partial class GreetingService :IGreetingService
    {
        /// <summary>
        /// Saves one feedback record through the web_Save_SchoolFeedback procedure and returns the
        /// procedure's integer result as JSON. The current user comes from Utils.getCurrentUser, so
        /// any CurrentUser key in Args is ignored.
        /// </summary>
        public Stream web_saveSchoolFeedback(string Args)
        {

            Response response = new Response();
            // Without a valid session the method returns the session-error JSON at once, and no
            // connection is opened.
            if (!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> Result = new List<object>();
            Dictionary<string, object> row = null;
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader rd = null;
            try
            {
                // Utils.parseObject turns the JSON text into a key/value dictionary; the jsonObj
                // getters below read from it, with their third argument supplied as a default.
                Dictionary<string, object> o = Utils.parseObject(Args);
                    using (con = Utils.getConnection(CONN_MAIN))
                    {
                        con.Open();
                        Dictionary<string, object> sysParam = SystemParameters.GetInstance().GetSystemParameters();
                        cmd = new SqlCommand("web_Save_SchoolFeedback", con);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Integer keys absent from Args are sent as 0 and string keys as empty
                        // text, so the procedure always receives every parameter.
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(o, "ID",0)));
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(o, "StudentID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(o, "FatherID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(o, "TeacherID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@Feedback", jsonObj.jsonObj.getString(o, "Feedback", "")));
                        cmd.Parameters.Add(new SqlParameter("@FeedbackType", jsonObj.jsonObj.getInt(o, "FeedbackType", 0)));
                        cmd.Parameters.Add(new SqlParameter("@Attachment", jsonObj.jsonObj.getString(o, "Attachment", "")));
                        cmd.Parameters.Add(new SqlParameter("@Sender", jsonObj.jsonObj.getInt(o, "Sender", 0)));
                        cmd.Parameters.Add(new SqlParameter("@StudentStr", jsonObj.jsonObj.getString(o, "StudentStr", "")));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        // The procedure's scalar result is turned into text and parsed. A null
                        // result makes ToString throw and a non-numeric one makes int.Parse throw;
                        // either lands in the catch below.
                        int MasterID = int.Parse(cmd.ExecuteScalar().ToString());
                        // The connection is closed as soon as the scalar is read, before the
                        // result is judged; the using block disposes it again on exit.
                        con.Close();
                        // A result below 1 is treated as an error code. For example, -1 gives
                        // Error true, ErrorNumber -1 and Result -1, while 25 gives just Result 25.
                        if (MasterID < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = MasterID;
                            response.Result = MasterID;
                        }
                        else
                        {
                            response.Result = MasterID;
                        }
                    }
            }
            catch (Exception ex)
            {
                // The exception, this method's code string and response go to
                // Utils.handleException, and the method still returns response as JSON rather than
                // rethrowing.
                Utils.handleException(ex, "1-chat-001000", response);
            }
            finally
            {
                // Cleanup runs on both the success and the failure path of the try.
                Utils.disposeSQL(con, cmd, rd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves one reply, tied to the record given by MasterID, through
        /// web_Save_SchoolFeedbackDetails. It follows the same pattern as web_saveSchoolFeedback:
        /// defaults for absent keys, the server-side current user, and a result below 1 reported as
        /// an error.
        /// </summary>
        public Stream web_saveSchoolFeedbackDetails(string Args)
        {

            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> Result = new List<object>();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader rd = null;
            try
            {
                Dictionary<string, object> o = Utils.parseObject(Args);
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    Dictionary<string, object> sysParam = SystemParameters.GetInstance().GetSystemParameters();
                    cmd = new SqlCommand("web_Save_SchoolFeedbackDetails", con);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@MasterID", jsonObj.jsonObj.getInt(o, "MasterID", 0)));
                    // A missing Date is sent as the text 1900-01-01 rather than as empty text, so
                    // the procedure always gets a well-formed date string.
                    cmd.Parameters.Add(new SqlParameter("@Date", jsonObj.jsonObj.getString(o, "Date", "1900-01-01")));
                    cmd.Parameters.Add(new SqlParameter("@Attachment", jsonObj.jsonObj.getString(o, "Attachment", "")));
                    cmd.Parameters.Add(new SqlParameter("@ReplySenderID", jsonObj.jsonObj.getInt(o, "ReplySenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReplySenderBy", jsonObj.jsonObj.getInt(o, "ReplySenderBy", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReplyText", jsonObj.jsonObj.getString(o, "ReplyText", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // The details procedure's scalar is parsed the same way: a value below 1
                    // becomes ErrorNumber, and any other value is returned as Result.
                    int MasterID = int.Parse(cmd.ExecuteScalar().ToString());
                    con.Close();
                    if (MasterID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = MasterID;
                        response.Result = MasterID;
                    }
                    else
                    {
                        response.Result = MasterID;
                    }
                }
            }
            catch (Exception ex)
            {
                // A separate code string keeps failures here apart from those of
                // web_saveSchoolFeedback.
                Utils.handleException(ex, "1-chat-001001", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns an array of the students of the FatherID given in Arg. Each student is a
        /// dictionary of its row's columns plus a StudentDocuments list. A missing FatherID key
        /// queries with 0.
        /// </summary>
        public Stream web_getFatherChildren(string Arg)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            try
            {
                Dictionary<string, object> o = Utils.parseObject(Arg);
                using (SqlConnection con = Utils.getConnection(CONN_MAIN))
                {
                    Dictionary<string, object> row = null;
                    List<object> Result = new List<object>();
                    SqlCommand cmd = null;
                    con.Open();
                    // The read runs in a ReadUncommitted transaction, so it can see other
                    // sessions' uncommitted changes and does not wait on their locks; it is
                    // committed after the reader closes.
                    using (SqlTransaction tr = con.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        // Students flagged 1 in IsNotActive, IkafFirst or IkafSecond are left out.
                        // Because a NULL compared with <> 1 is not true in SQL, rows with NULL in
                        // any of those columns are left out too.
                        string sql = "select FirstName,ID,EName,StdPicture,StdPictureName from Students Where FatherID = @FatherID AND IsNotActive <> 1 AND IkafFirst <> 1 AND IkafSecond <> 1";
                        cmd = new SqlCommand(sql, con, tr);
                        cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(o, "FatherID", 0)));
                        SqlDataReader rd = cmd.ExecuteReader();
                        while (rd.Read())
                        {
                            row = new Dictionary<string, object>();
                            // Each column becomes a key under its own name, so the JSON mirrors
                            // the SELECT list: FirstName, ID, EName, StdPicture and
                            // StdPictureName.
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                object value = rd.GetValue(i);
                                row[rd.GetName(i)] = rd.GetValue(i);
                            }
                            // For each student, a further query runs on a new connection while
                            // this reader stays open. A student with ID 7 calls
                            // getStudentDocuments with "7", and its documents are read outside
                            // this transaction.
                            row["StudentDocuments"] = getStudentDocuments(jsonObj.jsonObj.getString(rd, "ID", ""));
                            Result.Add(row);
                        }
                        // The reader is closed before Commit, since SqlClient does not allow other
                        // work on a connection while a reader is still open on it.
                        rd.Close();
                        tr.Commit();
                        con.Close();
                        // Result is set only after the commit. If anything throws earlier, Result
                        // stays unset and handleException shapes the response.
                        response.Result = Result;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // This code string marks failures of the children listing.
                Utils.handleException(ex, "1-prof-001001", response);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns every row of web_vwStudentDocuments for one student as column-name dictionaries.
        /// Any exception is caught and dropped, so the caller gets the rows read before the
        /// failure, or an empty list, and this method does not throw.
        /// </summary>
        private List<object> getStudentDocuments(string StudentID)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            List<object> Result = new List<object>();
            try
            {
                // Each call opens and closes its own connection, so listing N students costs N + 1
                // queries in total.
                using (SqlConnection con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    // select * means the keys of each dictionary follow whatever columns the view
                    // exposes.
                    string sql = "select * from web_vwStudentDocuments Where StudentID = @StudentID";
                    SqlCommand cmd = new SqlCommand(sql, con);
                    cmd.Parameters.Add(new SqlParameter("@StudentID", StudentID));
                    SqlDataReader rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        row = new Dictionary<string, object>();
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            object value = rd.GetValue(i);
                            row[rd.GetName(i)] = rd.GetValue(i);
                        }
                        Result.Add(row);
                    }
                    rd.Close();
                    con.Close();
                }
            }
            catch (Exception ex)
            {
            }
           return Result;
         }
        
        /// <summary>
        /// Updates the signed-in user's profile from a multipart request. The form field params
        /// carries the JSON fields, and any uploaded file becomes the profile photo. The IsParent,
        /// IsStudent and IsTeacher flags pick the target table. A parent's update is followed by a
        /// batch that syncs the children's rows and documents, then a log row, then the
        /// Users.DataUpdated flag. A student's update is followed by a log row. Each follow-up runs
        /// only if the step before it changed at least one row, and the first step that changes
        /// none sets Error and a message in Result.
        /// </summary>
        public Stream updateProfile()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            // Request data is read from HttpContext.Current rather than from a method argument.
            // The params field defaults to {} when it is absent.
            HttpFileCollection filesColl = HttpContext.Current.Request.Files;
            Dictionary<string, object> o = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Params, "params", "{}"));
            // A missing or zero UserID throws here, before the try block. handleException does not
            // see it, so the exception leaves the method instead of becoming a JSON error.
            if (jsonObj.jsonObj.getInt(o, "UserID", 0) == 0)
            {
                throw new Exception("Incorrect user info");
            }
            // The folder name is built by appending the name of each set flag. IsStudent alone
            // gives ProfilePhotos/Students, while IsParent and IsTeacher together give
            // ProfilePhotos/ParentsTeachers.
            string searchPath = "ProfilePhotos/";
            if (jsonObj.jsonObj.getBool(o, "IsParent", false))
            {
                searchPath += "Parents";
            }
            if (jsonObj.jsonObj.getBool(o, "IsStudent", false))
            {
                searchPath += "Students";
            }
            if (jsonObj.jsonObj.getBool(o, "IsTeacher", false))
            {
                searchPath += "Teachers";
            }
            // The photo is named after UserID. On Windows, Path.Combine adds a backslash, so
            // UserID 42 with IsStudent gives ProfilePhotos/Students\42.png.
            string newFileName = Path.Combine(searchPath, jsonObj.jsonObj.getString(o, "UserID", "") + ".png");
            // Without an upload, the client's ProfilePicture value is kept, with its backslashes
            // turned into forward slashes.
            string profilePicture = jsonObj.jsonObj.getString(o, "ProfilePicture", "").Replace("\\", "/");
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader rd = null;
            try
            {
                // Every uploaded file is saved to the same path, so with several files the last
                // one written remains. profilePicture becomes the new name only if at least one
                // file was sent.
                for (int i = 0; i < filesColl.Count; i++)
                {
                    HttpPostedFile file = filesColl[i];
                    string savePath = Utils.getWCFPath(newFileName, null);

                    // The folder is created first because HttpPostedFile.SaveAs does not create
                    // missing directories.
                    if (!Directory.Exists(Path.GetDirectoryName(savePath)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                    }

                    file.SaveAs(savePath);
                    // Utils.ResizeFile is called with 768 on the file just written, so it works on
                    // the stored copy, not on the upload stream.
                    Utils.ResizeFile(savePath, 768);
                    
                    profilePicture = newFileName;

                }
                Dictionary<string, object> sysParam = SystemParameters.GetInstance().GetSystemParameters();
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    // One command object collects the parameters of whichever role blocks run; its
                    // text is assigned only after them.
                    cmd = new SqlCommand();
                    cmd.Connection = con;
                    string sql = "";
                    string name = "";
                    string nameE = "";
                    string updateNamesStr = ""; 
                    // Each role block assigns sql outright. If several flags are set, the
                    // statement run is the one from the last of parent, student and teacher.
                    if (jsonObj.jsonObj.getBool(o, "IsParent", false))
                    {
                        // Name columns join the parent update only when the system parameter
                        // EnableUpdateStudentName is true. Otherwise updateNamesStr stays empty,
                        // and only contact, job, education, passport and photo columns change.
                        if (jsonObj.jsonObj.getBool(sysParam, "EnableUpdateStudentName", false))
                        {
                            // Full names join the first, second and family names with single
                            // spaces and skip the third name. A, B and C give "A B C", and with
                            // only A present the result is "A" followed by two spaces.
                            nameE = jsonObj.jsonObj.getString(o, "FirstNameE", "") + " " + jsonObj.jsonObj.getString(o, "SecondNameE", "") + " " + jsonObj.jsonObj.getString(o, "FamilyNameE", "");
                            // Each fragment ends with a comma so that it can sit directly in front
                            // of f.Tel in the SET list below.
                            updateNamesStr += @"f.NameE = @NameE, f.FirstNameE = @FirstNameE, f.SecondNameE = @SecondNameE, 
                                         f.ThirdNameE = @ThirdNameE, f.FamilyNameE = @FamilyNameE,";
                            cmd.Parameters.Add(new SqlParameter("@NameE", nameE));
                            cmd.Parameters.Add(new SqlParameter("@FirstNameE", jsonObj.jsonObj.getString(o, "FirstNameE", "")));
                            cmd.Parameters.Add(new SqlParameter("@SecondNameE", jsonObj.jsonObj.getString(o, "SecondNameE", "")));
                            cmd.Parameters.Add(new SqlParameter("@ThirdNameE", jsonObj.jsonObj.getString(o, "ThirdNameE", "")));
                            cmd.Parameters.Add(new SqlParameter("@FamilyNameE", jsonObj.jsonObj.getString(o, "FamilyNameE", "")));

                            name = jsonObj.jsonObj.getString(o, "FirstName", "") + " " + jsonObj.jsonObj.getString(o, "SecondName", "") + " " + jsonObj.jsonObj.getString(o, "FamilyName", "");
                            updateNamesStr += @"f.Name = @Name, f.FirstName = @FirstName, f.SecondName = @SecondName, 
                                         f.ThirdName = @ThirdName, f.FamilyName = @FamilyName,";
                            cmd.Parameters.Add(new SqlParameter("@Name", name));
                            cmd.Parameters.Add(new SqlParameter("@FirstName", jsonObj.jsonObj.getString(o, "FirstName", "")));
                            cmd.Parameters.Add(new SqlParameter("@SecondName", jsonObj.jsonObj.getString(o, "SecondName", "")));
                            cmd.Parameters.Add(new SqlParameter("@ThirdName", jsonObj.jsonObj.getString(o, "ThirdName", "")));
                            cmd.Parameters.Add(new SqlParameter("@FamilyName", jsonObj.jsonObj.getString(o, "FamilyName", "")));
                        }
                        
                        // The row changed is the Std_Father joined to the Users row whose ID
                        // equals the params field ID, not UserID.
                        sql = @"UPDATE f SET " + updateNamesStr + @" f.Tel = @Tel, f.Email = @Email, f.FatherMobile = @Mobile,
                                    f.Address = @Address, f.FatherNationalNo = @NationalNumber, f.ProfilePicture = @ProfilePicture,
                                    f.MotherMobile = @MotherMobile, f.EmergencyTel = @EmergencyTel, f.Education = @Education,
                                    f.MotherJob = @MotherJob, f.MotherEducation = @MotherEducation,
                                    f.MotherNationalNo = @MotherNationalNo,f.Job = @Job,
                                    f.FatherPassportNo =@FatherPassportNo ,f.FatherPassportDateIssued=@PassportDate
                                    FROM Std_Father f INNER JOIN Users u ON f.ID = u.ParentID WHERE u.ID = @ID";
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(o, "ID", "")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(o, "Tel", "")));
                        cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(o, "Email", "")));
                        cmd.Parameters.Add(new SqlParameter("@Mobile", jsonObj.jsonObj.getString(o, "Mobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@Address", jsonObj.jsonObj.getString(o, "Address", "")));
                        cmd.Parameters.Add(new SqlParameter("@NationalNumber", jsonObj.jsonObj.getString(o, "NationalNumber", "")));
                        cmd.Parameters.Add(new SqlParameter("@ProfilePicture", profilePicture));
                        cmd.Parameters.Add(new SqlParameter("@MotherMobile", jsonObj.jsonObj.getString(o, "MotherMobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@EmergencyTel", jsonObj.jsonObj.getString(o, "EmergencyTel", "")));
                        cmd.Parameters.Add(new SqlParameter("@MotherNationalNo", jsonObj.jsonObj.getString(o, "MotherNationalNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@MotherEducation", jsonObj.jsonObj.getString(o, "MotherEducation", "")));
                        cmd.Parameters.Add(new SqlParameter("@MotherJob", jsonObj.jsonObj.getString(o, "MotherJob", "")));
                        cmd.Parameters.Add(new SqlParameter("@Education", jsonObj.jsonObj.getString(o, "Education", "")));
                        cmd.Parameters.Add(new SqlParameter("@Job", jsonObj.jsonObj.getString(o, "Job", "")));
                        cmd.Parameters.Add(new SqlParameter("@FatherPassportNo", jsonObj.jsonObj.getString(o, "FatherPassportNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@PassportDate", jsonObj.jsonObj.getString(o, "PassportDate", "")));
                    }
                    if (jsonObj.jsonObj.getBool(o, "IsStudent", false))
                    {
                        // Student rows map FirstName to Name, SecondName to Father, ThirdName to
                        // GrandFather and FamilyName to Family, and the English parts go to the
                        // matching E columns.
                        sql = @"UPDATE s SET s.Name = @FirstName, s.Father = @SecondName, s.GrandFather = @ThirdName, s.Family = @FamilyName,
                                 s.EName = @FirstNameE, s.EFather = @SecondNameE, s.EGrandFather = @ThirdNameE, s.EFamily = @FamilyNameE,
                                 s.Email = @Email, s.Tel = @Tel, s.Address = @Address, s.NationalNo = @NationalNumber,
                                 s.StdPicture = @ProfilePicture
                                 FROM Students s INNER JOIN Users u ON s.ID = u.StudentID WHERE u.ID = @ID";
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(o, "ID", "")));
                        cmd.Parameters.Add(new SqlParameter("@FirstName", jsonObj.jsonObj.getString(o, "FirstName", "")));
                        cmd.Parameters.Add(new SqlParameter("@SecondName", jsonObj.jsonObj.getString(o, "SecondName", "")));
                        cmd.Parameters.Add(new SqlParameter("@ThirdName", jsonObj.jsonObj.getString(o, "ThirdName", "")));
                        cmd.Parameters.Add(new SqlParameter("@FamilyName", jsonObj.jsonObj.getString(o, "FamilyName", "")));
                        cmd.Parameters.Add(new SqlParameter("@FirstNameE", jsonObj.jsonObj.getString(o, "FirstNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@SecondNameE", jsonObj.jsonObj.getString(o, "SecondNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@ThirdNameE", jsonObj.jsonObj.getString(o, "ThirdNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@FamilyNameE", jsonObj.jsonObj.getString(o, "FamilyNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(o, "Email", "")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(o, "Tel", "")));
                        cmd.Parameters.Add(new SqlParameter("@Address", jsonObj.jsonObj.getString(o, "Address", "")));
                        cmd.Parameters.Add(new SqlParameter("@NationalNumber", jsonObj.jsonObj.getString(o, "NationalNumber", "")));
                        cmd.Parameters.Add(new SqlParameter("@ProfilePicture", profilePicture));
                    }
                    if (jsonObj.jsonObj.getBool(o, "IsTeacher", false))
                    {
                        // The teacher update writes only the English name parts, phone, mobile,
                        // address and PicPath; the non-E names and Email are not touched for
                        // teachers.
                        sql = @"UPDATE t SET t.FirstNameE = @FirstNameE, t.SecondNameE = @SecondNameE, t.ThirdNameE = @ThirdNameE, 
                                    t.FamilyNameE = @FamilyNameE, t.Tel = @Tel, t.Mobile = @Mobile, t.Address = @Address, t.PicPath = @ProfilePicture 
                                    FROM Teachers t INNER JOIN Users u ON t.ID = u.TeacherID WHERE u.ID = @ID";
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(o, "ID", "")));
                        cmd.Parameters.Add(new SqlParameter("@FirstNameE", jsonObj.jsonObj.getString(o, "FirstNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@SecondNameE", jsonObj.jsonObj.getString(o, "SecondNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@ThirdNameE", jsonObj.jsonObj.getString(o, "ThirdNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@FamilyNameE", jsonObj.jsonObj.getString(o, "FamilyNameE", "")));
                        cmd.Parameters.Add(new SqlParameter("@Mobile", jsonObj.jsonObj.getString(o, "Mobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(o, "Tel", "")));
                        cmd.Parameters.Add(new SqlParameter("@Address", jsonObj.jsonObj.getString(o, "Address", "")));
                        cmd.Parameters.Add(new SqlParameter("@ProfilePicture", profilePicture));
                    }
                    // With no role flag set, sql is still empty here, so ExecuteNonQuery throws
                    // and the catch below reports the message.
                    cmd.CommandText = sql;
                    // i is the number of rows the role update changed. It is 0 when no row matched
                    // the Users join, and then nothing further runs.
                    int i = cmd.ExecuteNonQuery();
                    if (i > 0)
                    {
                        response.Result = true;
                        if (jsonObj.jsonObj.getBool(o, "IsParent", false))
                        {
                            // The batch checks EnableUpdateStudentName again, reading it from
                            // SysParam itself. When it is 1, dbo.Split, called with ',' and ';' as
                            // separators, breaks ChildStr, StudentDocuments and FamilyDocuments
                            // into rows; Col1 is matched to the ID, and Col2 and Col3 are written.
                            // Child names change only for students whose FatherID is UserID.
                            sql = @"
                                        IF (select TOP 1 EnableUpdateStudentName from SysParam) = 1
                                        BEGIN            
                                            UPDATE S SET EName = SS.Col2 , FirstName = SS.Col3
                                            FROM Students S INNER JOIN dbo.Split(@ChildStr,',',';') SS ON S.ID = SS.Col1
                                            WHERE S.FatherID = @UserID

                                            UPDATE S SET DocumentNo = SS.Col2 , DocumentExpiryDate = SS.Col3
                                            FROM StudentDocuments S INNER JOIN dbo.Split(@StudentDocuments,',',';') SS ON S.ID = SS.Col1

                                            UPDATE S SET DocumentNo = SS.Col2 , DocumentExpiryDate = SS.Col3
                                            FROM FamilyDocuments S INNER JOIN dbo.Split(@FamilyDocuments,',',';') SS ON S.ID = SS.Col1

                                        END

                                        UPDATE s SET s.Name = s.FirstName + ' ' + u.Name, s.SecondName = u.FirstName, s.ThirdName = u.SecondName, 
                                        s.FamilyName = u.FamilyName,s.EFullName = s.EName + ' ' + u.NameE, s.EFather = u.FirstNameE, s.EGrandFather = u.SecondNameE, 
                                        s.EFamily = u.FamilyNameE, s.Address = u.Address ,s.EmergencyTel=u.EmergencyTel
                                        FROM Students s INNER JOIN Std_Father u ON s.FatherID = u.ID WHERE u.ID = @UserID;
                                    
                                    ";
                            cmd = new SqlCommand();
                            cmd.CommandText = sql;
                            cmd.Connection = con;
                            // UserID serves here as the Std_Father ID, while the earlier update
                            // found the father through Users by ID. The last UPDATE copies the
                            // father's saved names, address and emergency phone into each of his
                            // students: a child with FirstName X and father Name "A B C" gets Name
                            // "X A B C".
                            cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getInt(o, "UserID", 0)));
                            cmd.Parameters.Add(new SqlParameter("@ChildStr", jsonObj.jsonObj.getString(o, "ChildStr", "")));
                            cmd.Parameters.Add(new SqlParameter("@StudentDocuments", jsonObj.jsonObj.getString(o, "StudentDocuments", "")));
                            cmd.Parameters.Add(new SqlParameter("@FamilyDocuments", jsonObj.jsonObj.getString(o, "FamilyDocuments", "")));
                            // i now counts rows changed across the whole batch. The final UPDATE
                            // alone changes one row per student of that father, so the result is 0
                            // only when the father has no students and no document row matched.
                            i = cmd.ExecuteNonQuery();
                            if (i > 0)
                            {
                                // The log row stores the client-supplied OldData and NewData text
                                // under ParentID = UserID and EntryUser = ID, stamped with
                                // Utils.getSQLDateTime("").
                                sql = @"INSERT INTO ParentUpdateProfileLog(ParentID, OldData, NewData, EntryDate, EntryUser) 
                                        VALUES(@parentID, @oldData, @newData, @entryDate,@userName)";
                                cmd = new SqlCommand();
                                cmd.CommandText = sql;
                                cmd.Connection = con;
                                cmd.Parameters.Add(new SqlParameter("@parentID", jsonObj.jsonObj.getString(o, "UserID", "")));
                                cmd.Parameters.Add(new SqlParameter("@userName", jsonObj.jsonObj.getString(o, "ID", "")));
                                cmd.Parameters.Add(new SqlParameter("@oldData", jsonObj.jsonObj.getString(o, "OldData", "")));
                                cmd.Parameters.Add(new SqlParameter("@newData", jsonObj.jsonObj.getString(o, "NewData", "")));
                                cmd.Parameters.Add(new SqlParameter("@entryDate", Utils.getSQLDateTime("")));
                                i = cmd.ExecuteNonQuery();
                                if (i > 0)
                                {
                                    // Setting Users.DataUpdated is the last parent step and runs
                                    // only after the log row was inserted.
                                    sql = @"UPDATE Users SET DataUpdated = 1 WHERE ID = @ID";
                                    cmd = new SqlCommand();
                                    cmd.CommandText = sql;
                                    cmd.Connection = con;
                                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getString(o, "ID", "")));
                                    i = cmd.ExecuteNonQuery();
                                    if (i > 0)
                                    {
                                        response.Result = true;
                                    }
                                    else
                                    {
                                        response.Error = true;
                                        response.ErrorNumber = i;
                                        response.Result = "Could not update student profile!";
                                    }
                                }
                                else
                                {
                                    response.Error = true;
                                    response.ErrorNumber = i;
                                    response.Result = "Could not update user flag Data Updated!";
                                }
                            }
                            else
                            {
                                response.Error = true;
                                response.ErrorNumber = i;
                                response.Result = "Could not insert log profile!";
                            }

                        }
                        else if (jsonObj.jsonObj.getBool(o, "IsStudent", false))
                        {
                            // For a student, the log row goes to StudentUpdateProfileLog with
                            // StudentID taken from UserID. There is no sync batch and no
                            // DataUpdated flag for students.
                            sql = @"INSERT INTO StudentUpdateProfileLog(StudentID, OldData, NewData, EntryDate, EntryUser) 
                                        VALUES(@studentID, @oldData, @newData, @entryDate,@userName)";
                            cmd = new SqlCommand();
                            cmd.CommandText = sql;
                            cmd.Connection = con;
                            cmd.Parameters.Add(new SqlParameter("@studentID", jsonObj.jsonObj.getString(o, "UserID", "")));
                            cmd.Parameters.Add(new SqlParameter("@userName", jsonObj.jsonObj.getString(o, "ID", "")));
                            cmd.Parameters.Add(new SqlParameter("@oldData", jsonObj.jsonObj.getString(o, "OldData", "")));
                            cmd.Parameters.Add(new SqlParameter("@newData", jsonObj.jsonObj.getString(o, "NewData", "")));
                            cmd.Parameters.Add(new SqlParameter("@entryDate", Utils.getSQLDateTime("")));
                            i = cmd.ExecuteNonQuery();
                            if (i > 0)
                            {
                                response.Result = true;
                            }
                            else
                            {
                                response.Error = true;
                                response.ErrorNumber = i;
                                response.Result = "Could not insert student log profile!";
                            }
                        }

                    }
                    else
                    {
                        // Reached when the role update changed no row, for example when ID does
                        // not match a Users row linked to that role.
                        response.Error = true;
                        response.ErrorNumber = i;
                        response.Result = "Could not update profile!";
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                // After handleException records the failure, Result is overwritten with the
                // exception's message, so the client sees that text.
                Utils.handleException(ex, "1-prof-001002", response);
                response.Result = ex.Message;
            }
            finally
            {
                // Cleanup runs on both the success and the failure path of the try.
                Utils.disposeSQL(con, cmd, rd);
            }
            return Utils.json(response);
        }
    }
}
