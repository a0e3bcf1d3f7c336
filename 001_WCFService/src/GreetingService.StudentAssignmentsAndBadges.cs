/*
 * Web endpoints behind the greeting service contract that let students submit assignments, let
 * teachers attach files to those submissions, and handle activity logs, badges, weekly schedules
 * and book reservations. Most methods follow one path: check the session with AuthenticateUser,
 * parse the JSON arguments into a dictionary, open a connection from CONN_MAIN, run a stored
 * procedure or inline SQL, then fill a Response that Utils.json serializes. Exceptions go to
 * Utils.handleException with a per-method code, and the finally block hands the connection,
 * command and reader to Utils.disposeSQL. Upload methods save each posted file to a dated folder
 * under tmp first, and move it to the matching Uploads folder only after the database write
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Accepts a multipart post with any number of files plus a "params" form field, stages
        /// every file, saves one submission row through web_Save_SubmitAssignment with all
        /// attachments packed into one string, then promotes the staged files.
        /// </summary>
        public Stream web_submitAssignment()
        {
            Response response = new Response();

            // An unauthenticated call gets a session error and returns before any file is written
            // or any connection is opened.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            // Declared outside the try so the finally block can dispose them even when the failure
            // happens before the command exists.
            SqlConnection conn = null;
            SqlCommand comm = null;
            try
            {
                System.Web.HttpFileCollection FileCollection = System.Web.HttpContext.Current.Request.Files;
                // The "params" field defaults to "{}", so a post without it parses to an empty
                // dictionary and every getInt or getString below falls back to its default, such
                // as StudentID 0.
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));
                
                // Holds the attachment list sent to the procedure as "originalName,url;" pairs, so
                // ";" separates files and "," separates the name from its URL.
                string UploadedFiles = "";
                // Maps each staged temp path to its final path under Uploads; the files are moved
                // only after the database reports success.
                Dictionary<string, string> tempFilesAndRealUrl = new Dictionary<string, string>();
                // With no files attached the loop is skipped and the submission is saved with an
                // empty Attachments string, for example when only a Link is sent.
                if (FileCollection != null && FileCollection.Count > 0)
                {
                    for (int i = 0; i < FileCollection.Count; i++)
                    {
                        HttpPostedFile file = FileCollection[i];
                        // Final destination folder, one per day under
                        // Uploads/AssignmentUploads/StudentUploads; it is created on demand so the
                        // later move has a target directory.
                        string path = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", "StudentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // Staging folder with the same dated layout under tmp, so nothing shows up
                        // under Uploads until the row is saved.
                        string tpath = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", "StudentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tpath))
                        {
                            Directory.CreateDirectory(tpath);
                        }
                        // The extension is taken from the last dot, so "essay.final.pdf" gives
                        // ".pdf"; a name with no dot makes LastIndexOf return -1, Substring
                        // throws, and the catch below reports the error.
                        var fileExt = file.FileName.Substring(file.FileName.LastIndexOf("."));
                        // Extensions that Utils.isServerScript flags abort the whole request
                        // through the catch, so no row is saved and files staged earlier in the
                        // loop stay in tmp.
                        if (Utils.isServerScript(fileExt))
                        {
                            throw new Exception("File type is not allowed");
                        }
                        // The stored name is a timestamp down to ten-thousandths of a second plus
                        // the original extension, so the client's file name never becomes part of
                        // a path on disk.
                        var newFileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + fileExt;

                        // The URL is relative to the site and mirrors the folder layout built
                        // above, so it resolves to the final path once the file has been moved.
                        var realURL = "/Uploads/AssignmentUploads/StudentUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + newFileName;
                        path = Path.Combine(path, newFileName);

                        tpath = Path.Combine(tpath, newFileName);
                        // The upload goes to the staging path first; the resize below works on
                        // that staged copy.
                        file.SaveAs(tpath);

                        // ResizeFile is given the staged path and 768; its result does not change
                        // what happens next.
                        if (Utils.ResizeFile(tpath, 768))
                        {
                        }
                        else
                        {
                        }

                        // Commas and semicolons are stripped from the original name because they
                        // are the separators in the packed string; for example "my,notes.docx" is
                        // stored as
                        // "mynotes.docx,/Uploads/AssignmentUploads/StudentUploads/<day>/<stamp>.docx;".
                        UploadedFiles += file.FileName.Replace(",", "").Replace(";", "") + "," + realURL + ";";
                        // Dictionary.Add throws on a repeated key, so two files staged under the
                        // same generated name would end the request through the catch.
                        tempFilesAndRealUrl.Add(tpath, path);
                        // The one-millisecond pause lets the clock move on before the next file's
                        // timestamp-based name is generated.
                        System.Threading.Thread.Sleep(1);
                    }
                }


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();



                    // The procedure receives the student, the assignment ID (read from the "ID"
                    // argument), the packed attachments, the link and the current user;
                    // CurrentComputer is sent empty.
                    comm = new SqlCommand("web_Save_SubmitAssignment", conn);
                    comm.CommandTimeout = 60;
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Attachments", UploadedFiles));
                    comm.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(args, "Link", "")));
                    comm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    comm.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The procedure's first returned value is read as a count; a missing result or
                    // a non-numeric one throws and is reported through the catch.
                    int RowsAffected = int.Parse(comm.ExecuteScalar().ToString());

                    // A count below one marks the response as failed and copies the count into
                    // ErrorNumber; for example 0 gives Error true, ErrorNumber 0 and the "Could
                    // not save" message.
                    if (RowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = RowsAffected;
                        response.Result = "Could not save Submit Assignment";
                    }
                    else
                    {
                        response.Result = RowsAffected;
                    }
                    conn.Close();
                }

                // Staged files are promoted only after a successful save; on failure they stay in
                // tmp and the URLs were never stored.
                if (!response.Error)
                { 
                    // A failed move is caught and ignored here, so the response keeps reporting
                    // the saved row even if a file stays in tmp.
                    try
                    {
                        foreach (string v in tempFilesAndRealUrl.Keys)
                        {
                            File.Move(v, tempFilesAndRealUrl[v]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the steps above, including a rejected extension or a failed
                // parse, is turned into an error response tagged with this code.
                Utils.handleException(e, "1-std-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }

            return Utils.json(response);
        }


        /// <summary>
        /// Handles a single file: it takes only the first posted file and inserts a
        /// StudentAssignments row directly with SQL rather than through a stored procedure.
        /// </summary>
        public Stream web_submitAssignmentOLD()
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;
            try
            {

                // Here the arguments are read from Request.Params, which also covers the query
                // string, cookies and server variables, and a missing value defaults to an empty
                // string.
                string pstrParams = jsonObj.jsonObj.getString(HttpContext.Current.Request.Params, "params", "");

                Dictionary<string, object> args = Utils.parseObject(pstrParams);


                HttpFileCollection FileCollection = HttpContext.Current.Request.Files;

                // Indexing the first file throws when nothing was uploaded, so a post without a
                // file ends as an error response.
                HttpPostedFile file = FileCollection[0];




                string path = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", "StudentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string tpath = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", "StudentUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(tpath))
                {
                    Directory.CreateDirectory(tpath);
                }
                var fileExt = file.FileName.Substring(file.FileName.LastIndexOf("."));
                if (Utils.isServerScript(fileExt))
                {
                    throw new Exception("File type is not allowed");
                }
                // HH gives a 24-hour timestamp for the stored file name.
                var newFileName = DateTime.Now.ToString("yyyyMMddHHmmssffff") + fileExt;

                path = Path.Combine(path, newFileName);

                tpath = Path.Combine(tpath, newFileName);

                var realURL = "/Uploads/AssignmentUploads/StudentUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + newFileName;

                file.SaveAs(tpath);

                if (Utils.ResizeFile(tpath, 768))
                {
                }
                else
                {
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The new row stores the original file name and its public URL, starts with
                    // Grade 0, and is stamped with Utils.getSQLDateTime.
                    comm = new SqlCommand("INSERT INTO StudentAssignments(StudentID,AssignmentID,Attachment,AttachmentPath,Grade,Date) VALUES(@StudentID,@AssignmentID,@Attachment,@AttachmentPath,@Grade,@Date)",conn);
                    // A CommandTimeout of 0 lets the command run without a time limit.
                    comm.CommandTimeout = 0;
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Attachment", file.FileName));
                    comm.Parameters.Add(new SqlParameter("@AttachmentPath", realURL));
                    comm.Parameters.Add(new SqlParameter("@Grade", int.Parse("0")));
                    comm.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime()));

                    // The file is moved out of staging only when the insert reports at least one
                    // row; otherwise it stays in tmp and only Error is set.
                    if (comm.ExecuteNonQuery() < 1)
                    {
                        response.Error = true;
                    }
                    else
                    {
                        File.Move(tpath, path);
                        File.Delete(tpath);
                    }
                    conn.Close();
                }


            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }

            return Utils.json(response);
        }




        /// <summary>
        /// Attaches a teacher's file to an existing StudentAssignments row identified by the "ID"
        /// argument, using the same stage-then-move flow under the TeacherUploads folders.
        /// </summary>
        public Stream web_submitTeacherAssignment()
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;
            try
            {

                string pstrParams = jsonObj.jsonObj.getString(HttpContext.Current.Request.Params, "params", "");

                Dictionary<string, object> args = Utils.parseObject(pstrParams);


                HttpFileCollection FileCollection = HttpContext.Current.Request.Files;

                // Only the first posted file is used, and a request with no file throws and is
                // reported through the catch.
                HttpPostedFile file = FileCollection[0];




                string path = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", "TeacherUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string tpath = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", "TeacherUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(tpath))
                {
                    Directory.CreateDirectory(tpath);
                }
                var fileExt = file.FileName.Substring(file.FileName.LastIndexOf("."));
                if (Utils.isServerScript(fileExt))
                {
                    throw new Exception("File type is not allowed");
                }
                var newFileName = DateTime.Now.ToString("yyyyMMddHHmmssffff") + fileExt;

                path = Path.Combine(path, newFileName);

                tpath = Path.Combine(tpath, newFileName);

                var realURL = "/Uploads/AssignmentUploads/TeacherUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + newFileName;

                file.SaveAs(tpath);

                if (Utils.ResizeFile(tpath, 768))
                {
                }
                else
                {
                }

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The row is updated in place, so a later upload for the same ID replaces the
                    // stored teacher file name and URL.
                    comm = new SqlCommand("UPDATE StudentAssignments SET TeacherAttachment=@Attachment,TeacherAttachmentPath=@AttachmentPath Where ID=@ID", conn);
                    comm.CommandTimeout = 0;
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Attachment", file.FileName));
                    comm.Parameters.Add(new SqlParameter("@AttachmentPath", realURL));

                    // Zero rows means no submission has that ID (a missing ID defaults to 0); the
                    // staged file then stays in tmp and Error is set.
                    int rows = comm.ExecuteNonQuery();
                    if (rows < 1)
                    {
                        response.Error = true;
                    }
                    else
                    {
                        // On success the affected row count is returned as the result before the
                        // staged file is moved to its final folder.
                        response.Result = rows;
                        File.Move(tpath, path);
                        File.Delete(tpath);
                    }
                    conn.Close();
                }


            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }

            return Utils.json(response);
        }



        /// <summary>
        /// Removes a student's submission through web_DeleteSubmitAssignment, passing the
        /// submission ID and the current user.
        /// </summary>
        public Stream web_deleteSubmitAssignment(string Arg)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlCommand comm = null;
            SqlConnection conn = null;

            try
            {

                Dictionary<string, object> args = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The command is built before the connection is opened; only ExecuteScalar
                    // needs it open.
                    comm = new SqlCommand("web_DeleteSubmitAssignment", conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    comm.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();

                    // The procedure returns a count as its first value; it is parsed with
                    // int.Parse, so a missing or non-numeric value throws into the catch.
                    int RowsAffected = int.Parse(comm.ExecuteScalar().ToString());

                    conn.Close();

                    // A count below one sets Error and returns the count as both ErrorNumber and
                    // Result; a positive count is returned as Result alone.
                    if (RowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = RowsAffected;
                        response.Result = RowsAffected;
                    }
                    else
                    {
                        response.Result = RowsAffected;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-def-00016", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }



            return Utils.json(response);
        }




        /// <summary>
        /// Clears the teacher attachment on a submission by writing empty strings to both teacher
        /// columns of the row with the given ID.
        /// </summary>
        public Stream web_deleteTeacherSubmitAssignment(string Arg)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlCommand comm = null;
            SqlConnection conn = null;

            try
            {

                Dictionary<string, object> args = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Only the database columns are cleared; the code does not touch any file on
                    // disk.
                    comm = new SqlCommand("UPDATE StudentAssignments SET TeacherAttachment=@Attachment,TeacherAttachmentPath=@AttachmentPath Where ID=@ID", conn);
                    comm.CommandTimeout = 0;
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    comm.Parameters.Add(new SqlParameter("@Attachment", ""));
                    comm.Parameters.Add(new SqlParameter("@AttachmentPath", ""));
                    // Zero affected rows, for example an unknown ID or a missing ID that defaults
                    // to 0, sets Error without a message.
                    int rows = comm.ExecuteNonQuery();
                    if (rows < 1)
                    {
                        response.Error = true;
                    }
                    else
                    {
                        response.Result = rows;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }



            return Utils.json(response);
        }


        /// <summary>
        /// Records one student activity per distinct combination of student, resource ID, resource
        /// type and activity type, returning true whether a new row is written or one already
        /// exists. This method does not call AuthenticateUser.
        /// </summary>
        public Stream web_saveStudentActivityLog(string Args)
        {
            Response response = new Response();

            SqlCommand comm = null;
            SqlConnection conn = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    
                    // The existing entries for the same four key values are counted first, so
                    // repeated calls with the same combination do not add duplicate log rows.
                    string query = "SELECT COUNT(ID) FROM StudentActivityLog WHERE StudentID = @StudentID AND ResourceID = @ResourceID AND ResourceType = @ResourceType AND ActivityType = @ActivityType";
                    comm = new SqlCommand(query, conn);

                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    comm.Parameters.Add(new SqlParameter("@ActivityType", jsonObj.jsonObj.getString(args, "ActivityType", "")));
                    comm.Parameters.Add(new SqlParameter("@ResourceType", jsonObj.jsonObj.getString(args, "ResourceType", "")));
                    comm.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(args, "ResourceID", 0)));

                    // COUNT always returns exactly one row, so the scalar is present and parses to
                    // an integer.
                    int RowsAffected = int.Parse(comm.ExecuteScalar().ToString());

                    // Only a count of zero leads to an insert; any existing match skips straight
                    // to a true result.
                    if (RowsAffected == 0)
                    {
                        query = "INSERT INTO StudentActivityLog(StudentID, ActivityType, ResourceType, ResourceID, Date, Description) VALUES(@StudentID, @ActivityType, @ResourceType, @ResourceID, @Date, @Description)";
                        // A new command is built for the insert, so the parameters are added again
                        // along with the Date and Description values that the count query does not
                        // use.
                        comm = new SqlCommand(query, conn);

                        comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                        comm.Parameters.Add(new SqlParameter("@ActivityType", jsonObj.jsonObj.getString(args, "ActivityType", "")));
                        comm.Parameters.Add(new SqlParameter("@ResourceType", jsonObj.jsonObj.getString(args, "ResourceType", "")));
                        comm.Parameters.Add(new SqlParameter("@ResourceID", jsonObj.jsonObj.getInt(args, "ResourceID", 0)));
                        comm.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDateTime()));
                        comm.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));

                        // The affected row count from the insert replaces the earlier count; fewer
                        // than one row reports "Could not save log file".
                        RowsAffected = comm.ExecuteNonQuery();

                        if (RowsAffected < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = RowsAffected;
                            response.Result = "Could not save log file";
                        }
                        else
                        {
                            response.Result = true;
                        }
                    }
                    else
                    {
                        response.Result = true;
                    }


                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001002", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm);
            }



            return Utils.json(response);
        }

               
        /// <summary>
        /// Returns badge data for one student from Get_Student_Badges as a single dictionary of
        /// column name to value.
        /// </summary>
        public Stream web_students_getBadges(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }


            // One dictionary is shared across all rows, so with several rows each column keeps the
            // value from the last row read, and with no rows the result is an empty dictionary.
            Dictionary<string, object> dic = new Dictionary<string, object>();
            SqlCommand comm = null;
            SqlDataReader dr = null;
            SqlConnection conn = null;

            try
            {

                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    comm = new SqlCommand("Get_Student_Badges", conn);

                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    comm.CommandType = System.Data.CommandType.StoredProcedure;


                    // The reader is kept in dr so the finally block can dispose it if reading
                    // fails.
                    dr = comm.ExecuteReader();

                    while (dr.Read())
                    {
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            dic[dr.GetName(i)] = dr.GetValue(i);
                        }
                    }
                    dr.Close();
                    conn.Close();

                }
                // The result is set after the using block, so it is only reached when the query
                // and reads complete without throwing.
                response.Result = dic;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001003", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }



            return Utils.json(response);
        }

        /// <summary>
        /// Lists a student's badge details from Get_Student_BadgesDetails, one dictionary per row.
        /// </summary>
        public Stream web_students_getBadgesDetails(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            Dictionary<string, object> dic = null;
            List<object> lst = new List<object>();

            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader dr = null;

            try
            {

                Dictionary<string, object> args = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    comm = new SqlCommand("Get_Student_BadgesDetails", conn);
                    comm.CommandType = System.Data.CommandType.StoredProcedure;

                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));


                    dr = comm.ExecuteReader();

                    while (dr.Read())
                    {
                        // A fresh dictionary per row keeps each list entry separate, unlike the
                        // shared dictionary in web_students_getBadges.
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            dic[dr.GetName(i)] = dr.GetValue(i);
                        }
                        // After the raw columns are copied, ID is set to the row's ItemID, which
                        // replaces any ID column the procedure returned.
                        dic["ID"] = jsonObj.jsonObj.getInt(dr, "ItemID");
                        // A missing EntryDate or DueDate falls back to "01/01/1900" before being
                        // formatted by Utils.getAppDate, so both keys are always present.
                        dic["EntryDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(dr, "EntryDate", "01/01/1900"));
                        dic["DueDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(dr, "DueDate", "01/01/1900"));
                        lst.Add(dic);
                    }
                    dr.Close();


                    conn.Close();

                }
                response.Result = lst;
            }


            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001001", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Clears one badge by deleting the StudentBadges rows that match the item, the student and
        /// every one of the six type flags.
        /// </summary>
        public Stream web_students_updateBadge(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // ISNULL(flag,0) makes a NULL flag compare as false; for example IsResource
                    // true with the other flags absent deletes only rows with IsResource 1 and the
                    // other five flags 0 or NULL.
                    string query = "DELETE FROM StudentBadges WHERE ItemID = @ItemID AND StudentID = @StudentID AND ISNULL(IsAssignment,0) = @IsAssignment AND ISNULL(IsResource,0) = @IsResource AND ISNULL(IsNotification,0) = @IsNotification AND ISNULL(IsWeeklyPlan,0) = @IsWeeklyPlan AND ISNULL(IsDailyPlan,0) = @IsDailyPlan AND ISNULL(IsStudyPlan,0) = @IsStudyPlan";
                    comm = new SqlCommand(query, conn);

                    comm.Parameters.Add(new SqlParameter("@ItemID", jsonObj.jsonObj.getInt(args, "ItemID", 0)));
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    // Flags left out of the arguments default to false, so callers have to send
                    // the flag that matches the badge they want removed.
                    comm.Parameters.Add(new SqlParameter("@IsAssignment", jsonObj.jsonObj.getBool(args, "IsAssignment", false)));
                    comm.Parameters.Add(new SqlParameter("@IsResource", jsonObj.jsonObj.getBool(args, "IsResource", false)));
                    comm.Parameters.Add(new SqlParameter("@IsNotification", jsonObj.jsonObj.getBool(args, "IsNotification", false)));
                    comm.Parameters.Add(new SqlParameter("@IsWeeklyPlan", jsonObj.jsonObj.getBool(args, "IsWeeklyPlan", false)));
                    comm.Parameters.Add(new SqlParameter("@IsDailyPlan", jsonObj.jsonObj.getBool(args, "IsDailyPlan", false)));
                    comm.Parameters.Add(new SqlParameter("@IsStudyPlan", jsonObj.jsonObj.getBool(args, "IsStudyPlan", false)));

                    int RowsAffected = comm.ExecuteNonQuery();

                    // Deleting nothing, for example when the badge was already cleared, is
                    // reported as an error with ErrorNumber 0.
                    if (RowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = RowsAffected;
                        response.Result = "Could not update badge";
                    }
                    else
                    {
                        response.Result = true;
                    }

                    conn.Close();
                }
            }


            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }



            return Utils.json(response);
        }

        /// <summary>
        /// Clears a student's note badges, limited to notes that the given teacher wrote for that
        /// student.
        /// </summary>
        public Stream web_students_updateBadgeStudentNotes(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader dr = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();

                    // The subquery selects the IDs of StudentNotes rows written by TeacherID for
                    // StudentID, and only badges whose ItemID is in that set and whose
                    // IsStudentNote matches are deleted.
                    string query = "DELETE FROM StudentBadges WHERE StudentID = @StudentID AND IsStudentNote = @IsStudentNote AND ItemID IN(select sn.ID from StudentNotes sn where sn.TeacherID=@TeacherID AND sn.StudentID = @StudentID)";
                    comm = new SqlCommand(query, conn);

                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    // IsStudentNote defaults to false when absent, so a caller that leaves it out
                    // matches badges stored with IsStudentNote 0.
                    comm.Parameters.Add(new SqlParameter("@IsStudentNote", jsonObj.jsonObj.getBool(args, "IsStudentNote", false)));
                    comm.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));

                    int RowsAffected = comm.ExecuteNonQuery();

                    // No matching badge gives Error true with ErrorNumber 0 and "Could not update
                    // badge".
                    if (RowsAffected < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = RowsAffected;
                        response.Result = "Could not update badge";
                    }
                    else
                    {
                        response.Result = true;
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001004", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }



            return Utils.json(response);
        }
        /// <summary>
        /// Returns a student's weekly schedule from web_Get_StudentScheduleWeekly as a list of
        /// rows, each a dictionary of column name to value, in the order the procedure returns
        /// them.
        /// </summary>
        public Stream web_students_getSchedule(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader dr = null;


            try
            {

                Dictionary<string, object> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    List<object> results = new List<object>();
                    Dictionary<string, object> ret = null;


                    conn.Open();

                    comm = new SqlCommand();
                    comm.Connection = conn;

                    comm.CommandText = "web_Get_StudentScheduleWeekly";
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    // School, class, section and student IDs each default to 0 when missing from
                    // the arguments.
                    comm.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID", 0)));
                    comm.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID", 0)));
                    comm.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID", 0)));
                    comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));



                    dr = comm.ExecuteReader();

                    while (dr.Read())
                    {
                        ret = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            ret[dr.GetName(i)] = dr.GetValue(i);
                        }
                        results.Add(ret);
                    }
                    dr.Close();




                    // An empty result set gives an empty list rather than an error.
                    response.Result = results;


                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }

            return Utils.json(response);
        }

        /// <summary>
        /// Reserves a library book for a student in three steps: it refuses if the book is already
        /// marked reserved, then sets the reserved flag on the LibItems row, then records the
        /// student and current dates on the book's StdBooksReservation row.
        /// </summary>
        public Stream web_students_reserveBook(string Args)
        {
            Response response = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlCommand comm = null;
            SqlDataReader dr = null;


            try
            {

                Dictionary<string, object> args = Utils.parseObject(Args);


                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    
                    conn.Open();

                    
                    

                    // Any LibItems row with this ID and IsReserved = 1 means the book is taken;
                    // only whether rows exist is checked.
                    comm = new SqlCommand("Select * from LibItems Where ID = @ID  AND IsReserved = 1",conn);
                    comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "BookID", 0)));

                    dr = comm.ExecuteReader();
                     
                    // An already reserved book is reported with the fixed ErrorNumber -100, which
                    // separates it from the 0 returned when an update matches no rows.
                    if (dr.HasRows)
                    {
                        response.Error = true;
                        response.ErrorNumber = -100;
                        response.Result = "Could not reserve book";
                    }
                    else
                    {
                        
                        // Zero rows here means no LibItems row has the requested BookID, which
                        // also covers a missing BookID defaulting to 0.
                        comm = new SqlCommand("UPDATE LibItems SET IsReserved = 1 WHERE ID = @ID", conn);
                        comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args,"BookID",0)));

                        int rows = comm.ExecuteNonQuery();
                        if(rows < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = rows;
                            response.Result = "Could not reserve book";
                        }
                        else
                        {
                            // The reservation row is updated, not inserted, so a
                            // StdBooksReservation row for the book has to exist already; otherwise
                            // rows is 0 and "Could not reserve book" is returned.
                            comm = new SqlCommand("UPDATE StdBooksReservation SET StudentID = @StudentID,ReservationDate=GETDATE(),LastReservationDate=GETDATE(),EntryDate=GETDATE() WHERE BookID = @ID", conn);
                            comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "BookID", 0)));
                            comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                            rows = comm.ExecuteNonQuery();
                            if (rows < 1)
                            {
                                response.Error = true;
                                response.ErrorNumber = rows;
                                response.Result = "Could not reserve book";
                            }
                            else
                            {
                                // On success the result is the number of reservation rows updated
                                // for this book.
                                response.Result = rows;
                            }
                        }
                    }

                    
                    dr.Close();

                    conn.Close();
                }
            }
            catch (Exception e)
            {


                Utils.handleException(e, "1-std-001006", response);
            }

            finally
            {
                Utils.disposeSQL(conn, comm, dr);
            }
            return Utils.json(response);
        }
    }  

}
