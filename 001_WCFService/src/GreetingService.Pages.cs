/*
 * Serves the page-editing endpoints of the greeting service. Each public method takes a JSON
 * argument string, parses it with Utils.parseObject and reads fields with defaults of 0 or "". It
 * then runs SQL or a stored procedure on the CONN_MAIN connection and returns the Response object
 * serialized by Utils.json. Two methods read data: a list of class, section and subject
 * combinations with page counts, and a nested tree of pages with their blocks. The other methods
 * change data: uploading images, copying or moving blocks and pages, reordering, sharing and
 * bulk-copying. Exceptions are caught and passed to Utils.handleException with a code that differs
 * per method, so callers receive a JSON body instead of an exception.
 */
using WCF.Service.jsonObj;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Threading;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region Public Methods

        /// <summary>
        /// Lists the school, class, section and subject combinations reachable through
        /// Teacher_Rights, with their display colours and a count of top-level pages for one
        /// semester. Args may carry SemesterID, SchoolID, ClassID and SectionID, and each defaults
        /// to 0.
        /// </summary>
        public Stream web_getStudentPagesSubjects(string Args)
        {
            Response response = new Response();
            var parentList = new List<object>();
            Dictionary<string, object> dic = null;
            // These are declared outside the try block so that the finally block can hand them to
            // Utils.disposeSQL even when an exception is thrown part way through.
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);
                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    // School, class and section use the pattern (column = @X OR @X = 0), so a 0
                    // means "no filter". For example, SchoolID 3 with ClassID 0 and SectionID 0
                    // returns every combination in school 3. SemesterID has no such escape, so 0
                    // only counts pages stored under semester 0. The subquery counts non-deleted
                    // pages with PageParentID 0 per school, class, section and subject. The LEFT
                    // JOIN plus ISNULL turns combinations without pages into NoOfPages 0 instead
                    // of dropping them. DISTINCT collapses repeated Teacher_Rights rows for the
                    // same combination.
                    sqlCmd = new SqlCommand(@"SELECT DISTINCT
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
                                WHERE PageParentID = 0 AND PageDeleted = 0 AND SemesterID = @SemesterID
                                GROUP BY SchoolID, ClassID, SectionID, SubjectID
                            ) p ON ss.SchoolID = p.SchoolID AND ss.ClassID = p.ClassID AND ss.SectionID = p.SectionID AND ss.SubjectId = p.SubjectID --AND ss.TeacherID = p.TeacherID
                            WHERE (ss.SchoolID = @SchoolID OR @SchoolID = 0)
                            AND (tr.ClassID = @ClassID OR @ClassID = 0)
                            AND (tr.MainSectionID = @SectionID OR @SectionID = 0)
                            ORDER BY c.Code, s.Code, sub.Code"
                        , sqlCon);

                    // A key missing from Args falls back to 0, which for the three filters below
                    // means "match all".
                    sqlCmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(parms, "SemesterID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parms, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parms, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parms, "SectionID", 0)));
                   
                    sqlCon.Open();
                    reader = sqlCmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A new dictionary is built per row, and only these fields are copied. The
                        // codes, keystage and subject group columns that the query selects are not
                        // passed to the caller.
                        dic = new Dictionary<string, object>();

                        dic["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        dic["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        dic["ClassAName"] = jsonObj.jsonObj.getString(reader, "ClassAName", "");
                        dic["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        dic["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        dic["SectionAName"] = jsonObj.jsonObj.getString(reader, "SectionAName", "");
                        dic["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");
                        dic["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        dic["SubjectAName"] = jsonObj.jsonObj.getString(reader, "SubjectAName", "");
                        dic["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        dic["SubjectColor"] = jsonObj.jsonObj.getString(reader, "SubjectColor", "");
                        dic["SubjectBackground"] = jsonObj.jsonObj.getString(reader, "SubjectBackground", "");
                        dic["SubjectBackgroundColor"] = jsonObj.jsonObj.getString(reader, "SubjectBackgroundColor", "");
                        dic["SubjectHeaderFontColor"] = jsonObj.jsonObj.getString(reader, "SubjectHeaderFontColor", "");
                        dic["NoOfPages"] = jsonObj.jsonObj.getInt(reader, "NoOfPages", 0);

                        parentList.Add(dic);
                    }
                    reader.Close();
                    sqlCon.Close();
                }
                // When no rows match, the result is an empty list rather than null.
                response.Result = parentList;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-pg-001006", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Returns the pages of one school, class, section and subject, with each page's
        /// non-deleted blocks nested under the key "PageContent". All four IDs are matched exactly,
        /// so an ID missing from Args (default 0) matches only rows stored with 0.
        /// </summary>
        public Stream web_getStudentPages(string Args)
        {
            Response response = new Response();
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;

            try
            {
                var parms = Utils.parseObject(Args);

                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    // The LEFT JOIN yields one row per page and block pair. A page without blocks
                    // yields one row whose block columns are zeroed or empty through ISNULL, and
                    // ISNULL(pc.Deleted, 0) keeps that row. Rows are sorted by parent and then by
                    // page order, with each page's blocks by ColNo and then _order. The folding
                    // step below depends on this order.
                    sqlCmd = new SqlCommand(@"SELECT p.*, ISNULL(pc.ID, 0) PageContentID, ISNULL(pc.PageID, 0) PageContentPageID, ISNULL(pc.Title, '') PageContentTitle, ISNULL(pc.Description, '') PageContentDescription, ISNULL(pc.PageContent, '') PageContent, ISNULL(pc._colSpan, 0) _colSpan, ISNULL(pc._rowSpan, 0) _rowSpan, ISNULL(pc._order, 0) _order, ISNULL(pc.IsActive, 0) PageContentIsActive, ISNULL(pc.ColNo, 0) ColNo
                                        FROM Pages p LEFT OUTER JOIN PageContent pc
                                        ON p.ID = pc.PageID AND p.SchoolID = pc.SchoolID
                                        WHERE p.SchoolID = @SchoolID AND p.ClassID = @ClassID AND p.SectionID = @SectionID AND p.SubjectID = @SubjectID AND p.Deleted = 0 AND ISNULL(pc.Deleted, 0) = 0
                                        ORDER BY p.ParentID, p.[Order], p.ID, pc.PageID, pc.ColNo, pc._order", sqlCon);
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parms, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parms, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parms, "SectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parms, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    
                    sqlCon.Open();
                    reader = sqlCmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var fileds = new Dictionary<string, object>();
                        // Every column is copied under its result name, so all Pages columns and
                        // the block aliases become keys. A NULL page column arrives as DBNull from
                        // GetValue.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            fileds[reader.GetName(i)] = reader.GetValue(i);
                        }
                        data.Add(fileds);
                    }
                    reader.Close();
                    sqlCon.Close();
                }

                var pagesList = new List<Dictionary<string, object>>();
                // Folds the flat rows into pages. The first row seen for each page ID becomes that
                // page's dictionary, and later rows with the same ID are skipped, so page order
                // follows the SQL ORDER BY.
                data.ForEach(parent =>
                    {
                        var exist = pagesList.FindAll(a => jsonObj.jsonObj.getInt(a, "ID", 0) == jsonObj.jsonObj.getInt(parent, "ID", 0));
                        if(exist.Count == 0)
                        {
                            // Example: page 5 with blocks 11 and 12 produces two rows. The first
                            // row receives PageContent = [block 11, block 12], gathered by
                            // scanning all rows whose PageContentPageID is 5, and the second row
                            // is skipped. A page without blocks has PageContentPageID 0, so its
                            // list is empty. This assignment replaces the string column named
                            // PageContent from the query with the list. The other flat block
                            // columns stay on the page dictionary.
                            parent["PageContent"] = data.Where(i => jsonObj.jsonObj.getInt(i, "PageContentPageID", 0).Equals(jsonObj.jsonObj.getInt(parent, "ID", 0))).ToList().ConvertAll(child =>
                            {
                                // Each block is reshaped with renamed keys: colSpan, rowSpan and
                                // order lose their underscore, and SchoolID comes from the page
                                // row. The uid is a new Guid on every call, so it is not stable
                                // across requests.
                                return new Dictionary<string, object>
                                {
                                    { "ID", jsonObj.jsonObj.getInt(child, "PageContentID", 0) }, 
                                    { "SchoolID", jsonObj.jsonObj.getInt(child, "SchoolID", 0) }, 
                                    { "Title", jsonObj.jsonObj.getString(child, "PageContentTitle", "") },
                                    { "Description", jsonObj.jsonObj.getString(child, "PageContentDescription", "") },
                                    { "PageContent", jsonObj.jsonObj.getString(child, "PageContent", "") },
                                    { "IsActive", jsonObj.jsonObj.getBool(child, "PageContentIsActive", false) },
                                    { "colSpan", jsonObj.jsonObj.getInt(child, "_colSpan", 0) },
                                    { "rowSpan", jsonObj.jsonObj.getInt(child, "_rowSpan", 0) },
                                    { "order", jsonObj.jsonObj.getInt(child, "_order", 0) },
                                    { "uid", Guid.NewGuid() },
                                    { "ColNo", jsonObj.jsonObj.getInt(child, "ColNo", 0) }
                                };
                            });

                            pagesList.Add(parent);
                        }
                        
                    });
                    
                response.Result = pagesList;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-pg-001007", response);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves the files posted in the current HTTP request under Uploads/Pages in a folder named
        /// for the day. It accepts only image types other than SVG and returns the public URL path
        /// of the saved file.
        /// </summary>
        public Stream web_uploadPageFile()
        {
            Response response = new Response();
            try
            {
                var _httpCollection = HttpContext.Current.Request.Files;
                var parms = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "Args", "{}"));

                for (int i = 0; i < _httpCollection.Count; i++)
                {
                    HttpPostedFile fileData = _httpCollection[i];

                    // The folder is named yyyy-MM-dd from the server clock and is created by the
                    // first upload of that day.
                    string savePath = Path.Combine(Utils.getWCFPath("Uploads"), "Pages", DateTime.Now.ToString("yyyy-MM-dd"));
                    if (!Directory.Exists(savePath))
                    {
                        Directory.CreateDirectory(savePath);
                    }
                    // The extension is taken from the last dot, including the dot, so
                    // "photo.v2.png" keeps only ".png". A name without a dot gives LastIndexOf -1,
                    // and Substring then throws, which ends in the catch block. The client's file
                    // name is otherwise discarded in favour of a timestamp down to ten-thousandths
                    // of a second.
                    var fileExt = fileData.FileName.Substring(fileData.FileName.LastIndexOf("."));
                    var fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + fileExt;
                    // The MIME type comes from the extension alone through MimeMapping. Anything
                    // not under "image/", or containing "svg", throws ArgumentException before
                    // saving. Files saved earlier in the same loop stay on disk.
                    if (!MimeMapping.GetMimeMapping(fileName).StartsWith("image/", StringComparison.OrdinalIgnoreCase) || MimeMapping.GetMimeMapping(fileName).IndexOf("svg", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        throw new ArgumentException("Unsupported file type: " + fileExt);
                    }
                    // The returned path mirrors the folder layout with forward slashes, rooted at
                    // /Uploads.
                    var returnPath = "/Uploads/Pages/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fileName;
                    savePath = Path.Combine(savePath, fileName);
                    fileData.SaveAs(savePath);
                    // Resizing works on the saved copy, so SaveAs must run first.
                    Utils.ResizeFile(savePath, 768);

                    // Each iteration replaces Result, so with several files only the last file's
                    // URL is returned. With no files, Result is not set here at all.
                    response.Result = new Dictionary<string, object>() { { "FileURL", returnPath } };
                    // The short pause lets the clock advance before the next file, so its
                    // timestamp name is unlikely to repeat this one.
                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-shr-002002", response);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Copies one block to another page through the stored procedure web_Copy_Block and returns
        /// the procedure's scalar result as an integer. EntryUser is taken from the CurrentUser
        /// field of Args and is empty when that field is absent.
        /// </summary>
        public Stream web_copyBlock(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);
                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand("web_Copy_Block", sqlCon);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@BlockID", jsonObj.jsonObj.getInt(parms, "BlockID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToPageID", jsonObj.jsonObj.getInt(parms, "ToPageID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parms, "TeacherID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parms, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@EntryUser", jsonObj.jsonObj.getString(parms, "CurrentUser", "")));

                    // The scalar is converted with ToString and then int.Parse. A null result (no
                    // rows) makes ToString throw. A DBNull or non-numeric value makes Parse throw.
                    // All three cases end in the catch block.
                    int n = int.Parse(sqlCmd.ExecuteScalar().ToString());
                    
                    response.Result = n;

                    sqlCon.Close();
                }

            }
            catch (Exception ex)
            {
                // The message and stack trace are written to the error log before handleException
                // fills the response.
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002008", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Moves a page under a new ParentID through web_Move_Page. It passes the full school,
        /// class, section, subject and semester context plus the entry user, and returns the
        /// procedure's integer scalar unchanged.
        /// </summary>
        public Stream web_movePage(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);
                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand("web_Move_Page", sqlCon);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@PageID", jsonObj.jsonObj.getInt(parms, "PageID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(parms, "ParentID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parms, "TeacherID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parms, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parms, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parms, "SectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parms, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(parms, "SemesterID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@EntryUser", jsonObj.jsonObj.getString(parms, "CurrentUser", "")));

                    int n = int.Parse(sqlCmd.ExecuteScalar().ToString());
                    
                    response.Result = n;

                    sqlCon.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002009", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Moves a block to another page through web_Move_Block. It takes the same context fields
        /// as web_movePage and returns the procedure's integer scalar.
        /// </summary>
        public Stream web_moveBlock(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);
                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand("web_Move_Block", sqlCon);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@BlockID", jsonObj.jsonObj.getInt(parms, "BlockID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToPageID", jsonObj.jsonObj.getInt(parms, "ToPageID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parms, "TeacherID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parms, "SchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parms, "ClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parms, "SectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parms, "SubjectID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(parms, "SemesterID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@EntryUser", jsonObj.jsonObj.getString(parms, "CurrentUser", "")));

                    int n = int.Parse(sqlCmd.ExecuteScalar().ToString());

                    response.Result = n;

                    sqlCon.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002010", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Writes new Order and ParentID values for many pages in one UPDATE statement, so every
        /// listed row changes within a single command. Args must carry "Pages" as a JSON array
        /// string of objects with ID, Order and ParentID.
        /// </summary>
        public Stream web_savePageSort(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);
                // Pages is read as text and then parsed as a list. A missing key becomes "[]".
                var pages = Utils.parseObjectList(jsonObj.jsonObj.getString(parms, "Pages", "[]"));
                var case1 = "CASE ID ";
                var case2 = "CASE ID ";
                List<string> ids = new List<string>();
                List<SqlParameter> sortParams = new List<SqlParameter>();
                int idx = 0;
                // With two pages the loop builds "CASE ID WHEN @ID0 THEN @Order0 WHEN @ID1 THEN
                // @Order1 END" for Order, and a matching CASE that maps each ID to its ParentID.
                // The ID list becomes "@ID0,@ID1". Only placeholder names are concatenated into
                // the SQL; every value travels as a parameter.
                foreach (Dictionary<string, object> page in pages)
                {
                    case1 += " WHEN @ID" + idx + " THEN @Order" + idx;
                    case2 += " WHEN @ID" + idx + " THEN @ParentID" + idx;
                    ids.Add("@ID" + idx);
                    // ID and Order are bound as strings ("0" when missing), while ParentID is
                    // bound as an int. SQL Server converts the strings when it compares and
                    // assigns them.
                    sortParams.Add(new SqlParameter("@ID" + idx, jsonObj.jsonObj.getString(page, "ID", "0")));
                    sortParams.Add(new SqlParameter("@Order" + idx, jsonObj.jsonObj.getString(page, "Order", "0")));
                    sortParams.Add(new SqlParameter("@ParentID" + idx, jsonObj.jsonObj.getInt(page, "ParentID", 0)));
                    idx++;
                }
                case1 += " END";
                case2 += " END";
                // An empty Pages list produces "CASE ID  END" and "IN ()", which SQL Server
                // rejects, so the error surfaces through the catch block.
                var q = @"UPDATE Pages SET [Order] = " + case1 + ", ParentID = " + case2 + " WHERE ID IN (" + string.Join(",", ids) + ")";
                // The logged text contains placeholder names only, not the submitted values.
                Utils.writeToErrorLog(q);

                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand(q, sqlCon);
                    sqlCmd.Parameters.AddRange(sortParams.ToArray());
                    // The result is the number of rows updated, which is smaller than the page
                    // count when some IDs do not exist.
                    int n = sqlCmd.ExecuteNonQuery();
                    response.Result = n;
                    sqlCon.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002011", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Shares a page through web_Share_Page. The page ID is read from the "ID" key of Args, and
        /// EntryUser comes from Utils.getCurrentUser rather than from Args.
        /// </summary>
        public Stream web_sharePage(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;
            try
            {
                var parms = Utils.parseObject(Args);

                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand("web_Share_Page", sqlCon);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@PageID", jsonObj.jsonObj.getInt(parms, "ID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parms, "TeacherID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@EntryUser", Utils.getCurrentUser()));

                    int n = int.Parse(sqlCmd.ExecuteScalar().ToString());
                    // A negative scalar means the procedure refused the share. The response is
                    // flagged as an error, ErrorNumber keeps that value, and Result becomes a
                    // message. Zero or above is returned as the result.
                    if(n < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = n;
                        response.Result = "Could not share page";
                    } else
                    {
                        response.Result = n;
                    }
                    
                    sqlCon.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002012", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Copies all pages of one school, class, section and subject to another through
        /// web_Copy_AllPages for one semester. The From and To groups each default to 0 when
        /// absent, and the procedure's integer scalar is returned.
        /// </summary>
        public Stream web_copyAllPages(string Args)
        {
            Response response = new Response();
            SqlConnection sqlCon = null;
            SqlCommand sqlCmd = null;
            SqlDataReader reader = null;

            try
            {
                var parms = Utils.parseObject(Args);
                using (sqlCon = Utils.getConnection(CONN_MAIN))
                {
                    sqlCon.Open();
                    sqlCmd = new SqlCommand("web_Copy_AllPages", sqlCon);
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    sqlCmd.Parameters.Add(new SqlParameter("@FromSchoolID", jsonObj.jsonObj.getInt(parms, "FromSchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@FromClassID", jsonObj.jsonObj.getInt(parms, "FromClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@FromSectionID", jsonObj.jsonObj.getInt(parms, "FromSectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@FromSubjectID", jsonObj.jsonObj.getInt(parms, "FromSubjectID", 0)));

                    sqlCmd.Parameters.Add(new SqlParameter("@ToSchoolID", jsonObj.jsonObj.getInt(parms, "ToSchoolID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToClassID", jsonObj.jsonObj.getInt(parms, "ToClassID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToSectionID", jsonObj.jsonObj.getInt(parms, "ToSectionID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@ToSubjectID", jsonObj.jsonObj.getInt(parms, "ToSubjectID", 0)));

                    sqlCmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(parms, "SemesterID", 0)));
                    sqlCmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(parms, "CurrentUser", "")));

                    // This follows the same parse pattern as the other procedure calls: a null,
                    // DBNull or non-numeric scalar throws and is reported through handleException.
                    int n = int.Parse(sqlCmd.ExecuteScalar().ToString());

                    response.Result = n;

                    sqlCon.Close();
                }

            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002013", response);
            }
            finally
            {
                Utils.disposeSQL(sqlCon, sqlCmd, reader);
            }
            return Utils.json(response);
        }

        #endregion Public Methods
    }
}
