/*
 * Handles teacher-facing web calls: deleting matching badge rows, saving a teacher document with
 * its uploaded files, deleting a teacher document, and listing a teacher's section-subject
 * schedule for a day. Each method checks authentication first, reads its JSON arguments with
 * Utils.parseObject, and opens its own connection from CONN_MAIN. The outcome goes into a Response
 * object that Utils.json serializes to the returned stream. Exceptions are passed to
 * Utils.handleException with a method-specific code. The finally block always calls
 * Utils.disposeSQL, so no method has to close its objects by hand.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.Data;
using System.ServiceModel.Web;
using System.IO;
using System.Web.UI;
using System.Web;
using OfficeOpenXml;
using WCF.Service.jsonObj;
using System.Linq;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        //================================================
        //============   For Teachers   ============
        //================================================

        public Stream web_teachers_updateBadge(string Args)
        {
            Response response = new Response();
            // When AuthenticateUser("") fails, the session error is written into the response and
            // returned as JSON before any connection is opened.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                // Despite its name, this method deletes rows from TeacherBadges. Each recognised
                // key in the Args JSON that has a positive value adds one equality filter, and the
                // filters are joined with AND.
                Dictionary<string, object> data = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand();

                    // Conds and the parameters on cmd are filled together, so every text fragment
                    // always has its matching @ parameter.
                    List<string> Conds = new List<string>();

                    if (jsonObj.jsonObj.getInt(data, "ItemID") > 0)
                    {
                        Conds.Add("ItemID = @ItemID");
                        cmd.Parameters.Add(new SqlParameter("@ItemID", jsonObj.jsonObj.getInt(data, "ItemID")));
                    }
                    if (jsonObj.jsonObj.getInt(data, "TeacherID") > 0)
                    {
                        Conds.Add("TeacherID = @TeacherID");
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(data, "TeacherID")));
                    }
                    // The flag checks read the value as an integer but bind it through getBool. A
                    // flag can therefore only narrow the delete to rows where that flag is set. A
                    // flag of 0, or a missing flag, adds no condition at all rather than filtering
                    // for false.
                    if (jsonObj.jsonObj.getInt(data, "IsAssignment") > 0)
                    {
                        Conds.Add("IsAssignment = @IsAssignment");
                        cmd.Parameters.Add(new SqlParameter("@IsAssignment", jsonObj.jsonObj.getBool(data, "IsAssignment")));
                    }
                    if (jsonObj.jsonObj.getInt(data, "IsResource") > 0)
                    {
                        Conds.Add("IsResource = @IsResource");
                        cmd.Parameters.Add(new SqlParameter("@IsResource", jsonObj.jsonObj.getBool(data, "IsResource")));
                    }
                    if (jsonObj.jsonObj.getInt(data, "IsNotification") > 0)
                    {
                        Conds.Add("IsNotification = @IsNotification");
                        cmd.Parameters.Add(new SqlParameter("@IsNotification", jsonObj.jsonObj.getBool(data, "IsNotification")));
                    }
                    if (jsonObj.jsonObj.getInt(data, "IsStudentNote") > 0)
                    {
                        Conds.Add("IsStudentNote = @IsStudentNote");
                        cmd.Parameters.Add(new SqlParameter("@IsStudentNote", jsonObj.jsonObj.getBool(data, "IsStudentNote")));
                    }
                    if (jsonObj.jsonObj.getInt(data, "IsTeacherDoc") > 0)
                    {
                        Conds.Add("IsTeacherDoc = @IsTeacherDoc");
                        cmd.Parameters.Add(new SqlParameter("@IsTeacherDoc", jsonObj.jsonObj.getBool(data, "IsTeacherDoc")));
                    }

                    // Example: {"TeacherID":5,"IsAssignment":1} yields "DELETE FROM TeacherBadges
                    // WHERE TeacherID = @TeacherID AND IsAssignment = @IsAssignment".
                    string strCommand = @"DELETE FROM TeacherBadges WHERE " + string.Join(" AND ", Conds);

                    cmd.Connection = conn;
                    cmd.CommandText = strCommand;

                    int result = cmd.ExecuteNonQuery();

                    // ExecuteNonQuery returns the number of affected rows. A result of 0, meaning
                    // no badge matched, is reported as an error with ErrorNumber 0.
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not update badge";
                    }
                    else
                        response.Result = true;
                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                // Exceptions, including SQL errors, become an error response tagged with this code
                // instead of propagating to the WCF caller.
                Utils.handleException(exp, "1-tch-001004", response);
            }
            finally
            {
                // This runs on every exit from the try block, so conn, cmd and reader may still be
                // null here depending on where execution stopped.
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);

        }

        /// <summary>
        /// Saves a teacher document from a multipart request. Uploaded files are first written to a
        /// dated tmp folder, then the record is saved through web_Save_TeacherDocuments. Only after
        /// a successful save are the files moved to the matching Uploads folder.
        /// </summary>
        public Stream web_saveTeacherDocuments()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                HttpFileCollection hfc = HttpContext.Current.Request.Files;

                // The JSON fields arrive in a form field named "params" alongside the files. When
                // that field is missing, an empty object "{}" is parsed instead.
                Dictionary<string, object> data = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                String Attachments = "";
                Dictionary<string, string> Uploads = new Dictionary<string, string>();

                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile file = hfc[i];

                        // Both folder paths are rebuilt for each file and grouped by the current
                        // day. The Uploads path is the final location, while the tmp path holds
                        // the file until the database save succeeds.
                        string strGlobalPath = Path.Combine(Utils.getWCFPath("Uploads"), "TeacherDocumentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(strGlobalPath))
                        {
                            Directory.CreateDirectory(strGlobalPath);
                        }

                        string strLocalPath = Path.Combine(Utils.getWCFPath("tmp"), "TeacherDocumentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(strLocalPath))
                        {
                            Directory.CreateDirectory(strLocalPath);
                        }

                        // The extension is taken from the last dot and includes the dot. For
                        // example, "report.v2.pdf" gives ".pdf", and a name with no dot gives an
                        // empty extension.
                        int extIndex = file.FileName.LastIndexOf(".");
                        string strFileExt = extIndex >= 0 ? file.FileName.Substring(extIndex) : "";
                        // A rejected extension ends the whole request with an error before the
                        // database is touched. Files saved earlier in the loop remain in tmp.
                        if (Utils.isServerScript(strFileExt))
                        {
                            response.Error = true;
                            response.Result = "File type not allowed";
                            return Utils.json(response);
                        }
                        // The stored name is just a timestamp plus the extension, so the client's
                        // file name never reaches the file system. The original name is kept only
                        // inside Attachments.
                        string strFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + strFileExt;
                        string strRelativePath = "/Uploads/TeacherDocumentUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + strFileName;

                        strGlobalPath = Path.Combine(strGlobalPath, strFileName);
                        strLocalPath = Path.Combine(strLocalPath, strFileName);

                        file.SaveAs(strLocalPath);

                        Utils.ResizeFile(strLocalPath, 768);

                        // Attachments is a flat string of "name,path;" entries. Commas and
                        // semicolons are stripped from the client's file name because they serve
                        // as the separators. For "Plan;v2.docx" the entry becomes
                        // "Planv2.docx,/Uploads/TeacherDocumentUploads/<day>/<stamp>.docx;".
                        Attachments += file.FileName.Replace(",", "").Replace(";", "") + "," + strRelativePath + ";";

                        // Maps each temporary path to its final path for the move step. If two
                        // files produced the same timestamp name, Add would throw and the request
                        // would end through the catch below.
                        Uploads.Add(strLocalPath, strGlobalPath);

                        // The one-millisecond pause advances the clock so the next file's
                        // timestamp name, which includes fractions of a second, differs from this
                        // one.
                        System.Threading.Thread.Sleep(1);
                    }
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // CommandTimeout is measured in seconds, so the procedure gets up to one
                    // minute.
                    cmd = new SqlCommand("web_Save_TeacherDocuments", conn);
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(data, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(data, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(data, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(data, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(data, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(data, "KeyStageID")));
                    cmd.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(data, "Link")));
                    // @Attachments carries only the files uploaded in this request. Removals are
                    // passed separately as the client's DeletedAttachments string, and the teacher
                    // list arrives already serialized in StrTeachersDetails.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", Attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(data, "DeletedAttachments")));
                    cmd.Parameters.Add(new SqlParameter("@TeachersDetails", jsonObj.jsonObj.getString(data, "StrTeachersDetails")));
                    // The acting user comes from Utils.getCurrentUser rather than from the request
                    // body. @CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    reader = cmd.ExecuteReader();

                    // Each returned row overwrites response.Result, so when there are several rows
                    // the last ID wins. An ID below 1 marks the response as an error and uses that
                    // value as ErrorNumber. If no row comes back, Error is never set here and the
                    // files are still moved.
                    while (reader.Read())
                    {
                        int result = jsonObj.jsonObj.getInt(reader, "ID");
                        if (result < 1)
                        { 
                            response.Error = true;
                            response.ErrorNumber = result;
                            response.Result = "Could not save Teacher Documents";
                        }
                        else
                            response.Result = result;
                    }
                    reader.Close();
                    conn.Close();
                }

                // Files leave tmp only when the save succeeded. On an error response they stay in
                // the dated tmp folder.
                if (!response.Error)
                {
                    // An exception from File.Move is caught and ignored here, so it changes
                    // neither the response nor reaches the outer handler. Files later in the loop
                    // are not attempted after the first failing move.
                    try
                    {
                        foreach (string localPath in Uploads.Keys)
                        {
                            File.Move(localPath, Uploads[localPath]);
                        }
                    }
                    catch (Exception)
                    {

                    }

                }
            }
            catch (Exception exp)
            {
                Utils.handleException(exp, "3-gen-005067", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Deletes one teacher document by ID through web_Delete_TeacherDocument and returns the
        /// procedure's scalar status.
        /// </summary>
        public Stream web_deleteTeacherDocument(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    cmd = new SqlCommand("web_Delete_TeacherDocument", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(data, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The first column of the first row is converted through its text form. A null
                    // result or non-numeric text throws, and the catch turns that into an error
                    // response.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());

                    // Unlike the badge method, only negative values count as failure here. A value
                    // of 0 is returned as a successful Result.
                    if (result < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not delete teacher document";
                    }
                    else
                        response.Result = result;
                    conn.Close();
                }
            }
            catch (Exception exp)
            {
                Utils.handleException(exp, "3-gen-005073", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns a teacher's scheduled section subjects for one day, as a list with one flat
        /// dictionary per row from web_Get_SectionSubjectSchedule.
        /// </summary>
        public Stream getSectionSubjectSchedule(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> results = new List<object>();
            Dictionary<string, object> result = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {

                    conn.Open();

                    string strCommand = @"web_Get_SectionSubjectSchedule";

                    cmd = new SqlCommand(strCommand, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The client's UserID is bound as @TeacherID. AbsenceDate is passed as the raw
                    // request string without being parsed here.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(data, "UserID")));
                    cmd.Parameters.Add(new SqlParameter("@Day", jsonObj.jsonObj.getInt(data, "Day")));
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(data, "AbsenceDate")));

                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Result is declared outside the loop, so a fresh dictionary is needed for
                        // each row. Reusing one would make every list entry point to the same
                        // object, holding the last row's values.
                        result = new Dictionary<string, object>();
                        result["ID"] = jsonObj.jsonObj.getInt(reader, "ID");
                        result["SectionSubjectID"] = jsonObj.jsonObj.getInt(reader, "SectionSubjectID");
                        result["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID");
                        result["TeacherCode"] = jsonObj.jsonObj.getString(reader, "TeacherCode");
                        result["TeacherName"] = jsonObj.jsonObj.getString(reader, "TeacherName");
                        result["TeacherIDType"] = jsonObj.jsonObj.getInt(reader, "TeacherIDType");
                        result["TeacherID2"] = jsonObj.jsonObj.getInt(reader, "TeacherID2");
                        result["TeacherCode2"] = jsonObj.jsonObj.getString(reader, "TeacherCode2");
                        result["TeacherName2"] = jsonObj.jsonObj.getString(reader, "TeacherName2");
                        result["TeacherID2Type"] = jsonObj.jsonObj.getInt(reader, "TeacherID2Type");
                        result["IsSplit"] = jsonObj.jsonObj.getBool(reader, "IsSplit");
                        result["Notes"] = jsonObj.jsonObj.getString(reader, "Notes");
                        result["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID");
                        result["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode");
                        result["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName");
                        result["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName");
                        result["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID");
                        result["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode");
                        result["ClassName"] = jsonObj.jsonObj.getString(reader, "ClassName");
                        result["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName");
                        result["ClassAliasAName"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName");
                        result["ClassAliasEName"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName");
                        result["KeyStageID"] = jsonObj.jsonObj.getInt(reader, "KeyStageID");
                        result["KeyStageCode"] = jsonObj.jsonObj.getString(reader, "KeyStageCode");
                        result["KeyStageName"] = jsonObj.jsonObj.getString(reader, "KeyStageName");
                        result["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID");
                        result["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode");
                        result["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName");
                        // The column is read as lower-case "branch" but exposed to the client
                        // under the key "Branch".
                        result["Branch"] = jsonObj.jsonObj.getString(reader, "branch");
                        result["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID");
                        result["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode");
                        result["SubjectName"] = jsonObj.jsonObj.getString(reader, "SubjectName");
                        result["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName");
                        result["ClassNoName"] = jsonObj.jsonObj.getString(reader, "ClassNoName");
                        result["ClassNo"] = jsonObj.jsonObj.getString(reader, "ClassNo");
                        result["IsReligion"] = jsonObj.jsonObj.getBool(reader, "IsReligion");
                        result["MultiTeachers"] = jsonObj.jsonObj.getBool(reader, "MultiTeachers");
                        // TotalStudents and TotalOfAbsences are read with getString, so they reach
                        // the client as strings, not numbers.
                        result["TotalStudents"] = jsonObj.jsonObj.getString(reader, "TotalStudents");
                        result["TotalOfAbsences"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences");
                        result["FromTime"] = jsonObj.jsonObj.getString(reader, "FromTime");
                        result["ToTime"] = jsonObj.jsonObj.getString(reader, "ToTime");
                        result["AbsenceTaken"] = jsonObj.jsonObj.getBool(reader, "AbsenceTaken");
                        results.Add(result);
                    }

                    reader.Close();
                    conn.Close();
                }
                // When the procedure returns no rows, the client receives an empty list rather
                // than an error.
                response.Result = results;
            }
            catch (Exception exp)
            {
                // The raw Args text is appended to the error code, so the message passed to
                // handleException carries the request JSON that caused the failure.
                Utils.handleException(exp, "1-pts-100001 " + Args, response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }
    }
}
