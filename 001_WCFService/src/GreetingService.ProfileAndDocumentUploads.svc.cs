/*
 * Handles file uploads for profile pictures, student documents and family documents, deletes those
 * documents, and returns page and subject listings from the main database. The three upload
 * methods follow one pattern. They read a JSON "params" form field, reject the request with error
 * -2 if the folder would fall outside the ProfilePhotos root or any file is flagged by
 * Utils.isServerScript, then save each posted file under a timestamp name and record its web path
 * in the database. The delete methods read the stored path before removing the row, so the file
 * can be removed afterwards. Every method returns Res serialized by Utils.json, with exceptions
 * passed to Utils.handleException under a per-method code.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
public partial class GreetingService : IGreetingService
{
        /// <summary>
        /// Accepts a plain identifier or one schema-qualified identifier, each starting with a
        /// letter or underscore and continuing with letters, digits or underscores. "Std_Father"
        /// and "dbo.Std_Father" pass; "Std Father", "a.b.c" and null fail. The profile upload
        /// relies on this because table and column names are concatenated into its SQL.
        /// </summary>
        private static bool IsSafeSqlIdentifier(string name)
        {
            return name != null && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks that path is baseDir itself or lies
        /// beneath it. With baseDir "C:\Photos\" and path "C:\Photos\FamilyDocs\12", root becomes
        /// "C:\Photos" and the check passes. "C:\PhotosOld\x" fails because a separator is appended
        /// to root before the prefix test, and "C:\Photos\..\x" fails because GetFullPath collapses
        /// it to "C:\x".
        /// </summary>
        private static bool IsWithinFolder(string baseDir, string path)
        {
            char[] seps = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            // Trailing separators are trimmed so "C:\Photos" and "C:\Photos\" compare as the same
            // root.
            string root = System.IO.Path.GetFullPath(baseDir).TrimEnd(seps);
            string full = System.IO.Path.GetFullPath(path).TrimEnd(seps);
            // The comparison ignores case, so "c:\photos\a" counts as inside "C:\Photos".
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true as soon as any posted file name is flagged by Utils.isServerScript. A
        /// single flagged file makes the callers reject the whole request before any file is
        /// written.
        /// </summary>
        private static bool HasUnsafeUploadExtension()
        {
            foreach (string file in HttpContext.Current.Request.Files)
            {
                if (Utils.isServerScript(HttpContext.Current.Request.Files[file].FileName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Saves each posted file into a folder under ProfilePhotos and writes its web path and
        /// original name into a caller-chosen table and columns for the row with the given ID. The
        /// defaults are Std_Father, ProfilePicture and ProfilePictureName. When OldFile names an
        /// existing file inside the same folder, that file is deleted before the new one is saved.
        /// </summary>
        public Stream web_uploadProfileAttachments()
        {
            Response Res = new Response();
            try
            {
                var httpRequest = HttpContext.Current.Request.Form;
                // Request values come from one form field, "params", holding a JSON object, not
                // from individual form fields.
                Dictionary<string, object> Params = Utils.parseObject(jsonObj.jsonObj.getString(httpRequest, "params", ""));

                string filename = "";
                string Path = "";
                string NewFile = "";
                string OriginalFile = "";
                bool IsSuccess = false;

                int ID = jsonObj.jsonObj.getInt(Params, "ID");
                string OldFile = jsonObj.jsonObj.getString(Params, "OldFile");
                // TableName, PathField and NameField come from the caller and end up in the SQL
                // text. They must therefore pass IsSafeSqlIdentifier in the check below.
                string TableName = jsonObj.jsonObj.getString(Params, "TableName", "Std_Father");
                string PathField = jsonObj.jsonObj.getString(Params, "PathField", "ProfilePicture");
                string NameField = jsonObj.jsonObj.getString(Params, "NameField", "ProfilePictureName");
                // When FolderName is absent it is built from FamilyCode, for example FamilyCode 17
                // gives "FamilyDocs/17". Without either value it becomes "FamilyDocs/0".
                string FolderName = jsonObj.jsonObj.getString(Params, "FolderName", "FamilyDocs/" + jsonObj.jsonObj.getString(Params, "FamilyCode", "0"));

                // All checks run before the file loop, so a rejected request leaves no files on
                // disk. Error -2 marks this rejection.
                string PhotosRoot = Utils.getWCFPath("ProfilePhotos");
                if (!IsSafeSqlIdentifier(TableName) || !IsSafeSqlIdentifier(PathField) || !IsSafeSqlIdentifier(NameField)
                    || !IsWithinFolder(PhotosRoot, System.IO.Path.Combine(PhotosRoot, FolderName))
                    || HasUnsafeUploadExtension())
                {
                    Res.Error = true;
                    Res.ErrorNumber = -2;
                    Res.Result = -2;
                    return Utils.json(Res);
                }

                // Each posted file goes through save, optional old-file delete and update in turn.
                // Res.Result is overwritten on each pass, so the response reflects the last file
                // processed.
                foreach (string file in HttpContext.Current.Request.Files)
                {
                    var postedFile = HttpContext.Current.Request.Files[file];
                    OriginalFile = postedFile.FileName;
                    // The stored name is the current local time as eighteen digits down to
                    // ten-thousandths of a second, followed by the original extension such as
                    // ".jpg". The client's file name is kept only in the database.
                    filename = DateTime.Now.ToString("yyyyMMddHHmmssffff") + System.IO.Path.GetExtension(postedFile.FileName);
                    // NewFile is the web-style path with forward slashes that is stored in the
                    // database and returned to the client. Path below is the disk location.
                    NewFile = "/ProfilePhotos/" + FolderName + "/" + filename;

                    // Save img file
                    Path = System.IO.Path.Combine(Utils.getWCFPath("ProfilePhotos"), FolderName);
                    // The target folder is created on first use, so a new family code needs no
                    // prior setup.
                    if (!System.IO.Directory.Exists(Path))
                    {
                        System.IO.Directory.CreateDirectory(Path);
                    }
                    // delete the previous file if it exists
                    string Has = System.IO.Path.Combine(Utils.getWCFPath("ProfilePhotos"), FolderName, OldFile);
                    // OldFile comes from the request. The containment check against the target
                    // folder means a value such as "..\other.jpg" is ignored rather than deleted.
                    if (IsWithinFolder(Path, Has) && File.Exists(Has))
                    {
                        File.Delete(Has);
                    }

                    // Path changes here from the folder to the full file path. The cleanup below
                    // relies on this when it deletes the saved file.
                    Path = System.IO.Path.Combine(Path, filename);
                    // The file is written before the database update. A failed update therefore
                    // has to remove it again.
                    postedFile.SaveAs(Path);
                    IsSuccess = true;
                    if (IsSuccess)
                    {
                        // A new connection is opened for each file and closed before the next
                        // iteration.
                        using (var m_dbConnection = Utils.getConnection(CONN_MAIN))
                        {
                            m_dbConnection.Open();
                            // Only the identifiers are concatenated; the values go in as
                            // parameters. With defaults this gives "UPDATE Std_Father SET
                            // ProfilePicture = @FilePath ,ProfilePictureName= @FileName WHERE ID =
                            // @ID".
                            string SQL = "UPDATE " + TableName + " SET " + PathField + " = @FilePath ," + NameField + "= @FileName WHERE ID = @ID";
                            SqlCommand command = new SqlCommand(SQL, m_dbConnection);
                            command.Parameters.Add(new SqlParameter("@FilePath", NewFile));
                            command.Parameters.Add(new SqlParameter("@FileName", postedFile.FileName));
                            command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "ID")));

                            // Zero affected rows means no row had that ID. On success the client
                            // receives the web path of the new file.
                            if (command.ExecuteNonQuery() > 0)
                            {//success
                                Res.Result = NewFile;
                            }
                            else
                            {
                                // Error -3 marks an upload whose file was saved but matched no
                                // row.
                                Res.Error = true;
                                Res.ErrorNumber = -3;
                                Res.Result = -3;
                                try
                                {
                                    // The just-saved file is removed so that no file remains
                                    // without a database row pointing to it. A failure here is
                                    // reported through handleException without aborting the
                                    // response.
                                    File.Delete(Path);
                                }
                                catch (Exception ex)
                                {

                                    Utils.handleException(ex, "1-prof-001003", Res);
                                }
                            }

                            m_dbConnection.Close();
                        }
                    }
                    else
                    {
                        Res.Error = true;
                        Res.ErrorNumber = -1;
                        Res.Result = -1;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prof-001003", Res);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Saves each posted file under ProfilePhotos and inserts a StudentDocuments row linking it
        /// to StudentID. The document type is chosen by the "Type" parameter. Res.Result is a list
        /// of rows holding the new record ID and the web path.
        /// </summary>
        public Stream web_uploadStudentDocuments()
        {
            Response Res = new Response();
            try
            {
                var httpRequest = HttpContext.Current.Request.Form;
                Dictionary<string, object> Params = Utils.parseObject(jsonObj.jsonObj.getString(httpRequest, "params", ""));

                string filename = "";
                string Path = "";
                string NewFile = "";
                string OriginalFile = "";
                bool IsSuccess = false;

                int ID = jsonObj.jsonObj.getInt(Params, "ID");
                // FolderName follows the same default rule as the profile upload: FamilyDocs plus
                // FamilyCode, or "FamilyDocs/0".
                string FolderName = jsonObj.jsonObj.getString(Params, "FolderName", "FamilyDocs/" + jsonObj.jsonObj.getString(Params, "FamilyCode", "0"));

                string PhotosRoot = Utils.getWCFPath("ProfilePhotos");
                // No SQL identifiers come from the request here, so only the folder containment
                // and file-name checks apply.
                if (!IsWithinFolder(PhotosRoot, System.IO.Path.Combine(PhotosRoot, FolderName)) || HasUnsafeUploadExtension())
                {
                    Res.Error = true;
                    Res.ErrorNumber = -2;
                    Res.Result = -2;
                    return Utils.json(Res);
                }

                // Each file gets its own save, connection, transaction and insert. Res.Result is
                // replaced per file, so a multi-file request returns only the last file's rows.
                foreach (string file in HttpContext.Current.Request.Files)
                {
                    var postedFile = HttpContext.Current.Request.Files[file];
                    OriginalFile = postedFile.FileName;
                    // The file name is the local time to ten-thousandths of a second plus the
                    // original extension. The original name is stored in the Attachment column.
                    filename = DateTime.Now.ToString("yyyyMMddHHmmssffff") + System.IO.Path.GetExtension(postedFile.FileName);
                    NewFile = "/ProfilePhotos/" + FolderName + "/" + filename;

                    // Save img file
                    Path = System.IO.Path.Combine(Utils.getWCFPath("ProfilePhotos"), FolderName);
                    if (!System.IO.Directory.Exists(Path))
                    {
                        System.IO.Directory.CreateDirectory(Path);
                    }

                    Path = System.IO.Path.Combine(Path, filename);
                    postedFile.SaveAs(Path);
                    IsSuccess = true;
                    if (IsSuccess)
                    {
                        // Row and Dt collect whatever the trailing SELECT @@IDENTITY returns for
                        // this file.
                        using (var m_dbConnection = Utils.getConnection(CONN_MAIN))
                        {
                            Dictionary<string, object> Row = null;
                            List<object> Dt = new List<object>();
                            SqlCommand command = null;

                            m_dbConnection.Open();
                            // The insert runs inside a transaction at ReadUncommitted. The command
                            // below must be given T, because SqlClient rejects commands on a
                            // connection with a pending transaction unless they are enlisted in
                            // it.
                            using (var T = m_dbConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                            {
                                string SQL = "";
                                // Type picks which DocumentsTypes flag supplies ConditionID.
                                // "Passport" uses IsPassport, "Vaccination" uses IsVaccinationCard
                                // and "Covid" uses IsCovidVaccinationCard, taking the first
                                // matching ID each time.
                                if (jsonObj.jsonObj.getString(Params, "Type", "") == "Passport")
                                    SQL = "INSERT INTO StudentDocuments (StudentID,ConditionID,Attachment,Path,EntryUser,EntryDate) VALUES (@StudentID,(select top 1 ID from DocumentsTypes WHERE IsPassport = 1),@FileName,@FilePath,@CurrentUser,GETDATE());SELECT @@IDENTITY ID;";
                                else if (jsonObj.jsonObj.getString(Params, "Type", "") == "Vaccination")
                                    SQL = "INSERT INTO StudentDocuments (StudentID,ConditionID,Attachment,Path,EntryUser,EntryDate) VALUES (@StudentID,(select top 1 ID from DocumentsTypes WHERE IsVaccinationCard= 1),@FileName,@FilePath,@CurrentUser,GETDATE());SELECT @@IDENTITY ID;";
                                else if (jsonObj.jsonObj.getString(Params, "Type", "") == "Covid")
                                    SQL = "INSERT INTO StudentDocuments (StudentID,ConditionID,Attachment,Path,EntryUser,EntryDate) VALUES (@StudentID,(select top 1 ID from DocumentsTypes WHERE IsCovidVaccinationCard= 1),@FileName,@FilePath,@CurrentUser,GETDATE());SELECT @@IDENTITY ID;";

                                // ExecuteReader is used rather than ExecuteNonQuery because the
                                // batch ends with SELECT @@IDENTITY ID, which returns the identity
                                // value created by the insert.
                                command = new SqlCommand(SQL, m_dbConnection, T);
                                command.Parameters.Add(new SqlParameter("@FilePath", NewFile));
                                command.Parameters.Add(new SqlParameter("@FileName", postedFile.FileName));
                                command.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Params, "StudentID")));
                                command.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                                // Each returned row becomes an object with the new ID and the same
                                // web path NewFile. A missing ID reads as 0 through the getInt
                                // default.
                                SqlDataReader reader = command.ExecuteReader();
                                while (reader.Read())
                                {
                                    Row = new Dictionary<string, object>();
                                    Row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                                    Row["Path"] = NewFile;

                                    Dt.Add(Row);
                                }
                                // The reader must be closed before Commit, because SqlClient does
                                // not allow committing while a data reader is still open on the
                                // connection.
                                reader.Close();

                                T.Commit();
                                m_dbConnection.Close();

                                // The client receives a list such as [{ID: 5, Path:
                                // "/ProfilePhotos/FamilyDocs/17/<timestamp>.pdf"}].
                                Res.Result = Dt;
                            }


                        }
                    }
                    else
                    {
                        Res.Error = true;
                        Res.ErrorNumber = -1;
                        Res.Result = -1;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prof-001004", Res);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Deletes one StudentDocuments row by ID. When the row is removed and the request carries
        /// a non-empty "Path", the file recorded in the row is also deleted from disk. The file
        /// path comes from the database row, not from the request.
        /// </summary>
        public Stream web_deleteStudentDocuments(string Args)
        {
            SqlConnection conn = null;
            SqlCommand command = null;
            Response Res = new Response();
            try
            {
                Dictionary<string, object> Params = Utils.parseObject(Args);

                // The using block and the finally call to Utils.disposeSQL both handle conn and
                // command, so the connection is released on every exit path.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The stored path is read before the DELETE, since after it the row and its
                    // Path value are gone.
                    SqlCommand pathCommand = new SqlCommand("SELECT Path FROM StudentDocuments WHERE ID = @ID", conn);
                    pathCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "ID")));
                    command = new SqlCommand("DELETE FROM StudentDocuments WHERE ID = @ID", conn);
                    command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "ID")));

                    conn.Open();
                    // Convert.ToString turns both a missing row (null) and a NULL column (DBNull)
                    // into "", which the file step below treats as nothing to delete.
                    string StoredPath = Convert.ToString(pathCommand.ExecuteScalar());
                    pathCommand.Dispose();
                    // The row count decides success. A nonexistent ID gives 0, which is reported
                    // as ErrorNumber 0 with the message below.
                    int result = command.ExecuteNonQuery();
                    conn.Close();
                    if (result < 1)
                    {
                        Res.Error = true;
                        Res.ErrorNumber = result;
                        Res.Result = "Could not delete record";
                    }
                    else
                    {
                        // Both conditions must hold. The request's Path acts only as a switch,
                        // while the stored path decides which file is removed.
                        if (jsonObj.jsonObj.getString(Params, "Path", "") != "" && StoredPath != "")
                        {
                            // Utils.getWCFPath turns the stored web path into a disk location. The
                            // result is checked against the ProfilePhotos root, so a stored path
                            // resolving elsewhere leaves the file in place.
                            string DocPath = Utils.getWCFPath(StoredPath);
                            if (IsWithinFolder(Utils.getWCFPath("ProfilePhotos"), DocPath))
                                File.Delete(DocPath);
                        }

                        // Res.Result carries the number of deleted rows, normally 1.
                        Res.Result = result;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prof-001005", Res);
            }
            finally { Utils.disposeSQL(conn, command, null); }
            return Utils.json(Res);
        }

        /// <summary>
        /// Works like the student upload but inserts into FamilyDocuments keyed by FatherID. Type
        /// only recognizes "Passport" and "Covid" here.
        /// </summary>
        public Stream web_uploadFamilyDocuments()
        {
            Response Res = new Response();
            try
            {
                var httpRequest = HttpContext.Current.Request.Form;
                Dictionary<string, object> Params = Utils.parseObject(jsonObj.jsonObj.getString(httpRequest, "params", ""));

                string filename = "";
                string Path = "";
                string NewFile = "";
                string OriginalFile = "";
                bool IsSuccess = false;

                int ID = jsonObj.jsonObj.getInt(Params, "ID");
                // Folder selection and the -2 rejection are the same as in the other uploads,
                // including the FamilyDocs/FamilyCode default.
                string FolderName = jsonObj.jsonObj.getString(Params, "FolderName", "FamilyDocs/" + jsonObj.jsonObj.getString(Params, "FamilyCode", "0"));

                string PhotosRoot = Utils.getWCFPath("ProfilePhotos");
                if (!IsWithinFolder(PhotosRoot, System.IO.Path.Combine(PhotosRoot, FolderName)) || HasUnsafeUploadExtension())
                {
                    Res.Error = true;
                    Res.ErrorNumber = -2;
                    Res.Result = -2;
                    return Utils.json(Res);
                }

                foreach (string file in HttpContext.Current.Request.Files)
                {
                    var postedFile = HttpContext.Current.Request.Files[file];
                    OriginalFile = postedFile.FileName;
                    filename = DateTime.Now.ToString("yyyyMMddHHmmssffff") + System.IO.Path.GetExtension(postedFile.FileName);
                    NewFile = "/ProfilePhotos/" + FolderName + "/" + filename;

                    // Save img file
                    Path = System.IO.Path.Combine(Utils.getWCFPath("ProfilePhotos"), FolderName);
                    if (!System.IO.Directory.Exists(Path))
                    {
                        System.IO.Directory.CreateDirectory(Path);
                    }

                    Path = System.IO.Path.Combine(Path, filename);
                    postedFile.SaveAs(Path);
                    IsSuccess = true;
                    if (IsSuccess)
                    {
                        using (var m_dbConnection = Utils.getConnection(CONN_MAIN))
                        {
                            Dictionary<string, object> Row = null;
                            List<object> Dt = new List<object>();
                            SqlCommand command = null;

                            m_dbConnection.Open();
                            // As in the student upload, the insert and identity read share one
                            // transaction. The reader is closed before Commit.
                            using (var T = m_dbConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                            {
                                string SQL = "";
                                // "Passport" uses the first DocumentsTypes row with IsPassport = 1
                                // and "Covid" uses the first with IsCovidVaccinationCard = 1 as
                                // DocumentTypeID.
                                if (jsonObj.jsonObj.getString(Params, "Type", "") == "Passport")
                                    SQL = "INSERT INTO FamilyDocuments (FatherID,DocumentTypeID,Attachment,Path,EntryUser,EntryDate) VALUES (@FatherID,(select top 1 ID from DocumentsTypes WHERE IsPassport = 1),@FileName,@FilePath,@CurrentUser,GETDATE());SELECT @@IDENTITY ID;";
                                else if (jsonObj.jsonObj.getString(Params, "Type", "") == "Covid")
                                    SQL = "INSERT INTO FamilyDocuments (FatherID,DocumentTypeID,Attachment,Path,EntryUser,EntryDate) VALUES (@FatherID,(select top 1 ID from DocumentsTypes WHERE IsCovidVaccinationCard= 1),@FileName,@FilePath,@CurrentUser,GETDATE());SELECT @@IDENTITY ID;";

                                command = new SqlCommand(SQL, m_dbConnection, T);
                                command.Parameters.Add(new SqlParameter("@FilePath", NewFile));
                                command.Parameters.Add(new SqlParameter("@FileName", postedFile.FileName));
                                // FatherID comes from Params as an integer. The ID value read near
                                // the top of the method is not used in this insert.
                                command.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(Params, "FatherID")));
                                command.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                                SqlDataReader reader = command.ExecuteReader();
                                while (reader.Read())
                                {
                                    Row = new Dictionary<string, object>();
                                    Row["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                                    Row["Path"] = NewFile;

                                    Dt.Add(Row);
                                }
                                reader.Close();

                                // The commit happens after the reader is closed. Res.Result then
                                // receives the list of {ID, Path} rows for this file.
                                T.Commit();
                                m_dbConnection.Close();

                                Res.Result = Dt;
                            }


                        }
                    }
                    else
                    {
                        Res.Error = true;
                        Res.ErrorNumber = -1;
                        Res.Result = -1;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prof-001006", Res);
            }

            return Utils.json(Res);
        }

        /// <summary>
        /// Removes a FamilyDocuments row by ID and, when requested, its file. It follows the same
        /// read-path, delete-row, delete-file order as web_deleteStudentDocuments.
        /// </summary>
        public Stream web_deleteFamilyDocuments(string Args)
        {
            SqlConnection conn = null;
            SqlCommand command = null;
            Response Res = new Response();
            try
            {
                Dictionary<string, object> Params = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The path is queried first because the DELETE below removes the only record
                    // of where the file lives.
                    SqlCommand pathCommand = new SqlCommand("SELECT Path FROM FamilyDocuments WHERE ID = @ID", conn);
                    pathCommand.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "ID")));
                    command = new SqlCommand("DELETE FROM FamilyDocuments WHERE ID = @ID", conn);
                    command.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "ID")));

                    conn.Open();
                    // A missing row or a NULL Path becomes "", which skips the file deletion
                    // later.
                    string StoredPath = Convert.ToString(pathCommand.ExecuteScalar());
                    pathCommand.Dispose();
                    int result = command.ExecuteNonQuery();
                    conn.Close();
                    if (result < 1)
                    {
                        Res.Error = true;
                        Res.ErrorNumber = result;
                        Res.Result = "Could not delete record";
                    }
                    else
                    {
                        // The file is touched only after at least one row was deleted, so a failed
                        // row delete leaves the file on disk.
                        if (jsonObj.jsonObj.getString(Params, "Path", "") != "" && StoredPath != "")
                        {
                            string DocPath = Utils.getWCFPath(StoredPath);
                            // The resolved file must lie under the ProfilePhotos root before it is
                            // deleted.
                            if (IsWithinFolder(Utils.getWCFPath("ProfilePhotos"), DocPath))
                                File.Delete(DocPath);
                        }

                        Res.Result = result;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prof-001007", Res);
            }
            finally { Utils.disposeSQL(conn, command, null); }
            return Utils.json(Res);
        }

        /// <summary>
        /// Lists the class, section and subject combinations the current user holds in
        /// Teacher_Rights, each with school, keystage, subject styling and a count of its
        /// top-level, non-deleted pages. ClassID, SectionID and SubjectID narrow the list; a value
        /// of 0 means no filter on that field.
        /// </summary>
        public Stream web_getPagesSubjects(string Args)
        {
            Response Res = new Response();
            List<object> Dt = new List<object>();
            Dictionary<string, object> Row = null;
            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> Params = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // DISTINCT collapses identical result rows, so repeated rights entries for the
                    // same school, class, section and subject yield one row. In the derived table
                    // p, PageParentID = 0 and PageDeleted = 0 mean only top-level pages that are
                    // not deleted are counted. ISNULL turns subjects without pages into NoOfPages
                    // 0.
                    command = new SqlCommand(@"SELECT DISTINCT
                        ss.SchoolID, sc.Code SchoolCode, sc.Name SchoolName, c.ID ClassID, c.Code ClassCode, c.AName ClassAName, c.EName ClassEName, s.ID SectionID, s.Code SectionCode, s.Name SectionAName, s.EName SectionEName, sub.ID SubjectID, sub.Code SubjectCode, sub.AName SubjectAName, sub.EName SubjectEName, ss.SubjectColor, ss.SubjectBackground, ss.SubjectBackgroundColor, ss.SubjectHeaderFontColor, ISNULL(p.NoOfPages, 0) NoOfPages, ISNULL(sub.SubjectGroupID, 0) SubjectGroupID, k.ID KeystageID, k.Code KeystageCode, k.Name KeystageName
                        FROM Teacher_Rights tr INNER JOIN Classes c ON tr.ClassID = c.ID INNER JOIN MainSections s ON tr.MainSectionID = s.ID
                        INNER JOIN Section_Subject ss ON tr.ClassID = ss.ClassID AND tr.MainSectionID = ss.SectionID AND tr.SubjectMID = ss.SubjectID
                        INNER JOIN Subjects sub ON tr.SubjectMID = sub.ID
                        INNER JOIN Users u ON tr.UserID = u.ID
                        INNER JOIN Keystage k ON c.KeystageID = k.ID
                        INNER JOIN Schools sc ON ss.SchoolID = sc.ID
                        LEFT OUTER JOIN (
                            SELECT DISTINCT SchoolID, ClassID, SectionID, SubjectID, COUNT(ID) NoOfPages
                            FROM web_vwPagesSubjects
                            WHERE PageParentID = 0 AND PageDeleted = 0
                            GROUP BY SchoolID, ClassID, SectionID, SubjectID
                        ) p ON ss.SchoolID = p.SchoolID AND ss.ClassID = p.ClassID AND ss.SectionID = p.SectionID AND ss.SubjectId = p.SubjectID --AND ss.TeacherID = p.TeacherID
                        WHERE u.ID = @UserID
                        AND (tr.ClassID = @ClassID OR @ClassID = 0)
                        AND (tr.MainSectionID = @SectionID OR @SectionID = 0)
                        AND (tr.SubjectMID = @SubjectID OR @SubjectID = 0)
                        ORDER BY c.Code, s.Code, sub.Code", conn);
                    // The user filter comes from Utils.getCurrentUser, not from Args, so a caller
                    // only sees their own rights.
                    command.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    command.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(Params, "SemesterID")));
                    // Each filter uses the "(column = @X OR @X = 0)" form. For example, ClassID 3
                    // with SectionID 0 and SubjectID 0 returns every section and subject of class
                    // 3.
                    command.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Params, "ClassID")));
                    command.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Params, "SectionID")));
                    command.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Params, "SubjectID")));

                    conn.Open();
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Row = new Dictionary<string, object>();
                        Row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID");
                        Row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode");
                        Row["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName");
                        Row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID");
                        Row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode");
                        Row["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName");
                        Row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName");
                        Row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID");
                        Row["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName");
                        Row["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName");
                        Row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID");
                        Row["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName");
                        Row["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName");
                        Row["SubjectColor"] = jsonObj.jsonObj.getString(reader, "SubjectColor");
                        Row["SubjectBackground"] = jsonObj.jsonObj.getString(reader, "SubjectBackground");
                        Row["SubjectBackgroundColor"] = jsonObj.jsonObj.getString(reader, "SubjectBackgroundColor");
                        Row["SubjectHeaderFontColor"] = jsonObj.jsonObj.getString(reader, "SubjectHeaderFontColor");
                        // NoOfPages is already 0 for combinations without pages because of ISNULL
                        // in the query.
                        Row["NoOfPages"] = jsonObj.jsonObj.getInt(reader, "NoOfPages");
                        Row["SubjectGroupID"] = jsonObj.jsonObj.getInt(reader, "SubjectGroupID");
                        Row["KeystageID"] = jsonObj.jsonObj.getInt(reader, "KeystageID");
                        Row["KeystageCode"] = jsonObj.jsonObj.getString(reader, "KeystageCode");
                        Row["KeystageName"] = jsonObj.jsonObj.getString(reader, "KeystageName");

                        Dt.Add(Row);
                    }
                    reader.Close();
                    conn.Close();
                }

                // Dt is assigned even when empty, so a user with no rights receives an empty list
                // rather than an error.
                Res.Result = Dt;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-pg-001001", Res);
            }
            finally { Utils.disposeSQL(conn, command, reader); }

            return Utils.json(Res);
        }

        /// <summary>
        /// Builds a page tree from one joined query. Top-level pages (ParentID 0) are the output
        /// items; each carries a PageContent list of content blocks and a PageSections list of
        /// child pages that also carry their own content. One reader row exists per
        /// page-and-content pair. Rows are merged through three dictionaries keyed by ID strings,
        /// which rely on the ORDER BY placing parents (ParentID 0) before their children.
        /// </summary>
        public Stream web_getPagesTest()
        {
            Response Res = new Response();
            List<object> Dt = new List<object>();

            SqlConnection conn = null;
            SqlCommand command = null;
            SqlDataReader reader = null;

            // PagesHashTable maps a top-level page ID to the first Row built for it. Its keys
            // drive the final output.
            Dictionary<string, object> PagesHashTable = new Dictionary<string, object>();
            // SectionsHashTable maps a child page ID to the Row already added to its parent's
            // PageSections, so further content rows of that child do not add it again.
            Dictionary<string, object> SectionsHashTable = new Dictionary<string, object>();
            // PageContentHashTable maps a page ID to the shared list of its content blocks. Every
            // Row built for the same page reuses that list, so the one Row kept in the tree ends
            // up holding all of them.
            Dictionary<string, object> PageContentHashTable = new Dictionary<string, object>();

            try
            {
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The LEFT JOIN matches content on both page ID and SchoolID. ISNULL turns a
                    // page without content into PageContentID 0, which the loop treats as having
                    // no content. Ordering by ParentID, Order, ID and then _order puts parents
                    // first and keeps content blocks in display order.
                    command = new SqlCommand(@"SELECT p.*, ISNULL(pc.ID, 0) PageContentID, ISNULL(pc.PageID, 0) PageContentPageID, ISNULL(pc.Title, '') PageContentTitle, ISNULL(pc.Description, '') PageContentDescription, ISNULL(pc.PageContent, '') PageContent, ISNULL(pc._colSpan, 0) _colSpan, ISNULL(pc._rowSpan, 0) _rowSpan, ISNULL(pc._order, 0) _order, ISNULL(pc.IsActive, 0) PageContentIsActive
                                    FROM Pages p LEFT OUTER JOIN PageContent pc
                                    ON p.ID = pc.PageID AND p.SchoolID = pc.SchoolID
                                    WHERE p.SectionID = 2
                                    ORDER BY p.ParentID, p.[Order], p.ID, pc.PageID, pc._order", conn);

                    conn.Open();
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Dictionary<string, object> Row = new Dictionary<string, object>();
                        Row["ID"] = jsonObj.jsonObj.getInt(reader, "ID");
                        Row["ParentID"] = jsonObj.jsonObj.getInt(reader, "ParentID");
                        Row["Title"] = jsonObj.jsonObj.getString(reader, "Title");
                        Row["Description"] = jsonObj.jsonObj.getString(reader, "Description");
                        Row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID");
                        Row["TeacherID"] = jsonObj.jsonObj.getInt(reader, "TeacherID");
                        Row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID");
                        Row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID");
                        Row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID");
                        Row["SemesterID"] = jsonObj.jsonObj.getInt(reader, "SemesterID");
                        Row["ReligionID"] = jsonObj.jsonObj.getInt(reader, "ReligionID");
                        Row["GenderID"] = jsonObj.jsonObj.getInt(reader, "GenderID");
                        Row["GridLayout_Cols"] = jsonObj.jsonObj.getInt(reader, "GridLayout_Cols");
                        Row["IsActive"] = jsonObj.jsonObj.getBool(reader, "IsActive");
                        Row["Order"] = jsonObj.jsonObj.getInt(reader, "Order");

                        // For a page already seen, the existing content list is reused instead of
                        // a new one. For example, a page with three content rows produces three
                        // Row objects that share one list, which ends with three entries.
                        if (jsonObj.jsonObj.getInt(reader, "PageContentID") != 0 && PageContentHashTable.ContainsKey(jsonObj.jsonObj.getString(reader, "PageContentPageID")))
                        {
                            Row["PageContent"] = PageContentHashTable[jsonObj.jsonObj.getString(reader, "PageContentPageID")];
                        }
                        else
                        {
                            Row["PageContent"] = new List<object>();
                        }

                        // When the parent of this page is itself in SectionsHashTable,
                        // PageSections points at that parent's Row; otherwise it starts empty.
                        if (jsonObj.jsonObj.getInt(reader, "ParentID") != 0 && SectionsHashTable.ContainsKey(jsonObj.jsonObj.getString(reader, "ParentID")))
                        {
                            Row["PageSections"] = SectionsHashTable[jsonObj.jsonObj.getString(reader, "ParentID")];
                        }
                        else
                        {
                            Row["PageSections"] = new List<object>();
                        }

                        // The content block is added only when the join found content. Each block
                        // gets a fresh Guid as "uid", so the value differs on every call.
                        if (jsonObj.jsonObj.getInt(reader, "PageContentID") != 0)
                        {
                            Dictionary<string, object> PageContentRow = new Dictionary<string, object>();
                            PageContentRow["ID"] = jsonObj.jsonObj.getInt(reader, "PageContentID");
                            PageContentRow["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID");
                            PageContentRow["Title"] = jsonObj.jsonObj.getString(reader, "PageContentTitle");
                            PageContentRow["Description"] = jsonObj.jsonObj.getString(reader, "PageContentDescription");
                            PageContentRow["PageContent"] = jsonObj.jsonObj.getString(reader, "PageContent");
                            PageContentRow["IsActive"] = jsonObj.jsonObj.getBool(reader, "PageContentIsActive");
                            PageContentRow["colSpan"] = jsonObj.jsonObj.getInt(reader, "_colSpan");
                            PageContentRow["rowSpan"] = jsonObj.jsonObj.getInt(reader, "_rowSpan");
                            PageContentRow["order"] = jsonObj.jsonObj.getInt(reader, "_order");
                            PageContentRow["uid"] = Guid.NewGuid();
                            ((List<object>)Row["PageContent"]).Add(PageContentRow);
                        }
                        // The list is stored back after every row so the next row of the same page
                        // finds it. Rows without content write under the key for PageContentPageID
                        // 0, which the lookup above never reads.
                        PageContentHashTable[jsonObj.jsonObj.getString(reader, "PageContentPageID")] = Row["PageContent"];


                        // Only the first row of each top-level page is kept. Later rows for the
                        // same page are dropped, but their content has already gone into the
                        // shared list.
                        if (jsonObj.jsonObj.getInt(reader, "ParentID") == 0 && !PagesHashTable.ContainsKey(jsonObj.jsonObj.getString(reader, "ID")))
                        {
                            PagesHashTable[jsonObj.jsonObj.getString(reader, "ID")] = Row;
                        }
                        else if (jsonObj.jsonObj.getInt(reader, "ParentID") != 0 && PagesHashTable.ContainsKey(jsonObj.jsonObj.getString(reader, "ParentID")) && !SectionsHashTable.ContainsKey(jsonObj.jsonObj.getString(reader, "ID")))
                        {
                            ((List<object>)((Dictionary<string, object>)PagesHashTable[jsonObj.jsonObj.getString(reader, "ParentID")])["PageSections"]).Add(Row);
                            // A child is attached only if its parent is a stored top-level page,
                            // and only once. Children whose parent is not top-level are not placed
                            // in the output tree.
                            SectionsHashTable[jsonObj.jsonObj.getString(reader, "ID")] = Row;
                        }
                    }
                    reader.Close();
                    conn.Close();
                }

                // The result contains only top-level pages, taken by enumerating PagesHashTable's
                // keys. Child pages appear only nested inside their parent's PageSections.
                foreach (string HashTableItem in PagesHashTable.Keys)
                {
                    Dt.Add(PagesHashTable[HashTableItem]);
                }
                Res.Result = Dt;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-pg-002001", Res);
            }

            return Utils.json(Res);
        }
    }
}
