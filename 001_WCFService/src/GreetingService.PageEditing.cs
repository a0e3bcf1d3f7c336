/*
 * Handles page editing for the service. Each method parses its JSON Args string into a dictionary,
 * opens a connection named by CONN_MAIN, and runs one parameterized statement or stored procedure;
 * saving a whole page instead runs several statements in one transaction. The outcome goes into a
 * Response, which is serialized back as a JSON stream whether the call succeeded or failed. A
 * failure shows up either as Error set with a message in Result, or through Utils.handleException
 * with a code string for that method. Sections are written as Pages rows carrying a ParentID,
 * blocks as PageContent rows carrying a PageID, and every statement or procedure is given a
 * SchoolID.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Mail;
using WCF.Service.jsonObj;
using System.Data.SqlClient;
using System.Web;

namespace WCF.Service {
    public partial class GreetingService : IGreetingService {
        /// <summary>
        /// Inserts one Pages row from the payload and returns its new ID in Result. It reads no
        /// existing rows and does not check whether the parent or school exists.
        /// </summary>
        public System.IO.Stream web_addPage (string Args) {
            Response response = new Response();
            List<object> items = new List<object>();
            Dictionary<string, object> jo = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try {
                // Parses the JSON text into a key/value dictionary; every parameter below is read
                // from it by key.
                jo = Utils.parseObject(Args);
                
                // conn is assigned inside the using header so the finally block can still hand the
                // same object to Utils.disposeSQL after the using has disposed it.
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    // OUTPUT INSERTED.ID makes the INSERT return the new row's identity as a
                    // one-row, one-column result, which is what ExecuteScalar reads below;
                    // EntryDate comes from the database server clock through GETDATE().
                    cmd = new SqlCommand(@"INSERT INTO Pages(ParentID,Title,Description,SchoolID,TeacherID,ClassID,SectionID,SubjectID,SemesterID,GenderID,ReligionID,IsActive,GridLayout_Cols,[Order],EntryDate,EntryUser,GroupUID)
                        OUTPUT INSERTED.ID
                        VALUES(@ParentID,@Title,@Description,@SchoolID,@TeacherID,@ClassID,@SectionID,@SubjectID,@SemesterID,@GenderID,@ReligionID,@IsActive,@GridLayout_Cols,@Order,GETDATE(),@CurrentUser,@GroupUID)", conn);
                
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(jo, "ParentID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(jo, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(jo, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(jo, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jo, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(jo, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(jo, "SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(jo, "SemesterID")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(jo, "GenderID")));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(jo, "ReligionID")));
                    cmd.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(jo, "IsActive")));
                    // GridLayout_Cols is the only key here read with an extra argument, 1;
                    // web_savePage reads the same key without one.
                    cmd.Parameters.Add(new SqlParameter("@GridLayout_Cols", jsonObj.jsonObj.getInt(jo, "GridLayout_Cols", 1)));
                    cmd.Parameters.Add(new SqlParameter("@Order", jsonObj.jsonObj.getInt(jo, "Order")));
                    // The entry user is taken from the caller's payload, not from the request
                    // context as in web_deletePageSection.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));
                    cmd.Parameters.Add(new SqlParameter("@GroupUID", jsonObj.jsonObj.getString(jo, "GroupUID")));

                    // ExecuteScalar yields the OUTPUT value, which is turned into an int by way of
                    // its string form. For example, if the insert receives identity 105, ret is
                    // 105. A null scalar would throw on ToString and end up in the catch block.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    response.Result = ret;

                    
                    conn.Close();
                }
            } catch (Exception ex) {
                // Writes the message and stack trace to the error log first, then lets
                // handleException fill the response with the error code.
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-001002", response);
            } finally {
                // Runs on both success and failure; dr is never assigned in this method, so it is
                // passed as null.
                Utils.disposeSQL(conn, cmd, dr);
            }
            
            return Utils.json(response);
        }

        /// <summary>
        /// Deletes a page through the web_Delete_Page stored procedure. The procedure holds the
        /// deletion logic; this method only reads its scalar result as a status.
        /// </summary>
        public System.IO.Stream web_deletePage(string Args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            
            try {
                Dictionary<string, object> jo = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN)) {
                    // Runs as a stored procedure, so the parameter names below must match the
                    // procedure's declared parameters.
                    cmd = new SqlCommand("web_Delete_Page", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jo, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));

                    // The connection is opened only after the command is built; nothing reaches
                    // the database until ExecuteScalar.
                    conn.Open();

                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    conn.Close();
                    
                    // A negative scalar counts as failure and is copied into ErrorNumber. For
                    // example, -2 gives Error true, ErrorNumber -2 and the fixed message; 0 or any
                    // positive value is returned as a plain Result.
                    if (ret < 0) {
                        response.Error = true;
                        response.ErrorNumber = ret;
                        response.Result = "Could not delete page";
                    }
                    else {
                        response.Result = ret;
                    }
                }
            } catch (Exception ex) {
                // Unlike the add and copy methods, this path does not write to the error log
                // before building the error response.
                Utils.handleException(ex, "1-pg-003001", response);
            } finally {
                Utils.disposeSQL(conn, cmd, null);
            }
            
            return Utils.json(response);
        }

        /// <summary>
        /// Copies an existing page through the web_Copy_Page stored procedure and returns the
        /// procedure's scalar as Result.
        /// </summary>
        public System.IO.Stream web_copyPage(string Args) {
            Response response = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            
            try {
                Dictionary<string, object> jo = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();
                    cmd = new SqlCommand("web_Copy_Page", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // FromPageID names the source page. ParentID and the school, teacher, class,
                    // section, subject and semester values describe where the copy is placed.
                    cmd.Parameters.Add(new SqlParameter("@FromPageID", jsonObj.jsonObj.getInt(jo, "FromPageID")));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(jo, "ParentID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(jo, "TeacherID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(jo, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(jo, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(jo, "SubjectID")));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(jo, "SemesterID")));
                    // The payload key is CurrentUser, but the procedure receives it as @EntryUser.
                    cmd.Parameters.Add(new SqlParameter("@EntryUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));

                    // No sign check follows, so any integer the procedure returns, including a
                    // negative one, is reported as a success.
                    int ret = int.Parse(cmd.ExecuteScalar().ToString());

                    response.Result = ret;

                    conn.Close();
                }
            } catch (Exception ex) {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                Utils.handleException(ex, "1-pg-002002", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            
            return Utils.json(response);
        }

        /// <summary>
        /// Saves a page header together with its lists of sections and blocks inside one
        /// transaction. Either every statement commits or all of them are rolled back.
        /// </summary>
        public System.IO.Stream web_savePage(string Args) {
            Response response = new Response();
            List<object> items = new List<object>();
            Dictionary<string, object> jo = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try {
                jo = Utils.parseObject(Args);
                // Sections and Blocks arrive as JSON text nested inside the payload and are parsed
                // into lists of their own; "[]" is passed as the extra argument for both keys. An
                // empty list simply skips its loop below.
                List<object> sections = Utils.parseObjectList(jsonObj.jsonObj.getString(jo, "Sections", "[]"));
                List<object> blocks = Utils.parseObjectList(jsonObj.jsonObj.getString(jo, "Blocks", "[]"));
                // Collects any failure so that commit or rollback is decided once, after every
                // statement has run.
                bool rollback = false;
                
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    conn.Open();

                    // Every command below must be given tran, because SqlClient rejects a command
                    // on a connection with a pending local transaction unless it is enlisted. If
                    // an exception escapes, disposing tran without a Commit rolls the work back.
                    using (SqlTransaction tran = conn.BeginTransaction()) {
                        // The header update matches on both ID and SchoolID, so an ID belonging to
                        // another school updates zero rows and takes the failure branch.
                        cmd = new SqlCommand("UPDATE Pages SET Title = @Title, Description = @Description, IsActive = @IsActive, GridLayout_Cols = @GridLayout_Cols, [Order] = @Order, EditDate = GETDATE(), EditUser = @CurrentUser WHERE ID = @ID AND SchoolID = @SchoolID", conn, tran);

                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jo, "ID")));
                        cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(jo, "Title")));
                        cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(jo, "Description")));
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                        cmd.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(jo, "IsActive", true)));
                        cmd.Parameters.Add(new SqlParameter("@GridLayout_Cols", jsonObj.jsonObj.getInt(jo, "GridLayout_Cols")));
                        cmd.Parameters.Add(new SqlParameter("@Order", jsonObj.jsonObj.getInt(jo, "Order")));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));

                        int updatedRows = cmd.ExecuteNonQuery();

                        // Zero matched rows fails the whole save: ErrorNumber becomes 0, the
                        // transaction is marked for rollback, and no section or block statements
                        // run.
                        if (updatedRows < 1) {
                            response.Error = true;
                            response.ErrorNumber = updatedRows;
                            response.Result = "Could not update record";
                            rollback = true;
                        }
                        else {
                            // Result holds the header row count for now and is replaced by a
                            // message if a later statement fails.
                            response.Result = updatedRows;
                            
                            // Each list element is cast to a dictionary; an element that is not a
                            // JSON object throws InvalidCastException and is caught below.
                            foreach (Dictionary<string, object> o in sections) {
                                SqlCommand cmd2 = new SqlCommand();
                                cmd2.Connection = conn;
                                cmd2.Transaction = tran;
                                
                                string sql = @"INSERT INTO Pages(ParentID,Title,Description,SchoolID,TeacherID,ClassID,SectionID,SubjectID,SemesterID,GridLayout_Cols,[Order],IsActive,EntryDate,EntryUser)
                                VALUES(@ParentID,@Title,@Description,@SchoolID,@TeacherID,@ClassID,@SectionID,@SubjectID,@SemesterID,@GridLayout_Cols,@Order,@IsActive,GETDATE(),@CurrentUser)";
                                
                                // An ID of 0 means a new section and keeps the INSERT. Any other
                                // ID switches to an UPDATE of that row. For example, {ID:0}
                                // inserts a row, while {ID:31} updates row 31 only if its SchoolID
                                // matches.
                                if (jsonObj.jsonObj.getInt(o, "ID") != 0) {
                                    // The UPDATE changes only ParentID, Title, Description,
                                    // IsActive, Order and the edit stamp. TeacherID, ClassID,
                                    // SectionID, SubjectID, SemesterID and GridLayout_Cols take
                                    // effect only on insert, even though their parameters are
                                    // added on both paths.
                                    sql = @"UPDATE Pages SET ParentID = @ParentID, Title = @Title, Description = @Description, IsActive = @IsActive, [Order] = @Order, EditDate = GETDATE(), EditUser = @CurrentUser
                            WHERE ID = @ID AND SchoolID = @SchoolID";
                                    
                                    cmd2.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(o, "ID")));
                                }
                                
                                cmd2.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(o, "ParentID")));
                                cmd2.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(o, "Title")));
                                cmd2.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(o, "Description")));
                                cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID")));
                                cmd2.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(o, "TeacherID")));
                                cmd2.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID")));
                                cmd2.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID")));
                                cmd2.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID")));
                                cmd2.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(o, "SemesterID")));
                                cmd2.Parameters.Add(new SqlParameter("@GridLayout_Cols", jsonObj.jsonObj.getInt(o, "GridLayout_Cols")));
                                cmd2.Parameters.Add(new SqlParameter("@Order", jsonObj.jsonObj.getInt(o, "Order")));
                                cmd2.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(o, "IsActive", true)));
                                // The user stamp comes from the top-level payload, not from the
                                // section object.
                                cmd2.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));
                                cmd2.CommandText = sql;

                                int updatedRow = cmd2.ExecuteNonQuery();

                                // Zero affected rows marks the failure and leaves this loop only;
                                // the blocks loop below still runs in the same transaction before
                                // the rollback undoes everything.
                                if (updatedRow < 1) {
                                    response.Error = true;
                                    response.ErrorNumber = updatedRow;
                                    response.Result = "Could not update section";
                                    rollback = true;
                                    break;
                                }
                            }
                            
                            // Blocks follow the same rule as sections: ID 0 inserts a PageContent
                            // row, any other ID updates the row with that ID and SchoolID.
                            foreach (Dictionary<string, object> o in blocks) {
                                SqlCommand cmd2 = new SqlCommand();
                                cmd2.Connection = conn;
                                cmd2.Transaction = tran;
                                
                                string sql = @"INSERT INTO PageContent(PageID,Title,Description,SchoolID,PageContent,_colSpan,_rowSpan,_order,IsActive,ColNo,EntryDate,EntryUser)
                                VALUES(@PageID,@Title,@Description,@SchoolID,@PageContent,@_colSpan,@_rowSpan,@_order,@IsActive,@ColNo,GETDATE(),@CurrentUser)";
                                
                                if (jsonObj.jsonObj.getInt(o, "ID") != 0) {
                                    sql = @"UPDATE PageContent SET PageID = @PageID, Title = @Title, Description = @Description, PageContent = @PageContent, IsActive = @IsActive, _order = @_order, _colSpan = @_colSpan, _rowSpan = @_rowSpan, ColNo = @ColNo, EditDate = GETDATE(), EditUser = @CurrentUser
                            WHERE ID = @ID AND SchoolID = @SchoolID";
                                    
                                    cmd2.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(o, "ID")));
                                }
                                
                                cmd2.Parameters.Add(new SqlParameter("@PageID", jsonObj.jsonObj.getInt(o, "PageID")));
                                cmd2.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(o, "Title")));
                                cmd2.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(o, "Description")));
                                cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID")));
                                cmd2.Parameters.Add(new SqlParameter("@PageContent", jsonObj.jsonObj.getString(o, "PageContent")));
                                // The JSON keys colSpan, rowSpan and order are stored in the
                                // underscore-prefixed columns _colSpan, _rowSpan and _order.
                                cmd2.Parameters.Add(new SqlParameter("@_colSpan", jsonObj.jsonObj.getInt(o, "colSpan")));
                                cmd2.Parameters.Add(new SqlParameter("@_rowSpan", jsonObj.jsonObj.getInt(o, "rowSpan")));
                                cmd2.Parameters.Add(new SqlParameter("@_order", jsonObj.jsonObj.getInt(o, "order")));
                                cmd2.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(o, "IsActive", true)));
                                cmd2.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));
                                cmd2.Parameters.Add(new SqlParameter("@ColNo", jsonObj.jsonObj.getInt(o, "ColNo")));
                                cmd2.CommandText = sql;

                                int updatedRow = cmd2.ExecuteNonQuery();

                                // A failed block overwrites any section failure message already in
                                // Result, and stops further block statements.
                                if (updatedRow < 1) {
                                    response.Error = true;
                                    response.ErrorNumber = updatedRow;
                                    response.Result = "Could not update block";
                                    rollback = true;
                                    break;
                                }
                            }
                        }

                        // A rollback here undoes the header update as well, so a single failed
                        // section or block leaves the page exactly as it was.
                        if (rollback) {
                            tran.Rollback();
                            
                        }
                        else {
                            tran.Commit();
                        }
                    }

                    
                    conn.Close();
                }
            } catch (Exception ex) {
                Utils.writeToErrorLog(ex.Message + Environment.NewLine + ex.StackTrace);
                // Gives handleException this method's code; the log line before it records the
                // message and stack trace.
                Utils.handleException(ex, "1-pg-001003", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            
            return Utils.json(response);
        }

        /// <summary>
        /// Inserts or updates a single PageContent block outside any transaction. Result is the
        /// block's ID either way.
        /// </summary>
        public System.IO.Stream web_savePageContent(string Args) {
            Response response = new Response();
            List<object> items = new List<object>();
            Dictionary<string, object> jo = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try {
                jo = Utils.parseObject(Args);
                // An ID of 0 selects the insert path. The same flag later decides whether ret
                // holds a new ID or a row count.
                bool isNew = jsonObj.jsonObj.getInt(jo, "ID").Equals(0);
                
                using (conn = Utils.getConnection(CONN_MAIN)) {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // This insert lists no ColNo column, unlike the block insert in web_savePage;
                    // OUTPUT INSERTED.ID returns the new identity for ExecuteScalar.
                    string sql = @"INSERT INTO PageContent(PageID,Title,Description,SchoolID,PageContent,_colSpan,_rowSpan,_order,IsActive,EntryDate,EntryUser)
                                OUTPUT INSERTED.ID
                                VALUES(@PageID,@Title,@Description,@SchoolID,@PageContent,@_colSpan,@_rowSpan,@_order,@IsActive,GETDATE(),@CurrentUser)";
                                
                    // For an existing block, the UPDATE matches on ID and SchoolID, and the extra
                    // @ID parameter is added only on this path.
                    if (!isNew) {
                        sql = @"UPDATE PageContent SET PageID = @PageID, Title = @Title, Description = @Description, PageContent = @PageContent, IsActive = @IsActive, _order = @_order, _colSpan = @_colSpan, _rowSpan = @_rowSpan, EditDate = GETDATE(), EditUser = @CurrentUser
                            WHERE ID = @ID AND SchoolID = @SchoolID";
                                    
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jo, "ID")));
                    }
                        
                    cmd.Parameters.Add(new SqlParameter("@PageID", jsonObj.jsonObj.getInt(jo, "PageID")));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(jo, "Title")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(jo, "Description")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                    cmd.Parameters.Add(new SqlParameter("@PageContent", jsonObj.jsonObj.getString(jo, "PageContent")));
                    cmd.Parameters.Add(new SqlParameter("@_colSpan", jsonObj.jsonObj.getInt(jo, "colSpan")));
                    cmd.Parameters.Add(new SqlParameter("@_rowSpan", jsonObj.jsonObj.getInt(jo, "rowSpan")));
                    cmd.Parameters.Add(new SqlParameter("@_order", jsonObj.jsonObj.getInt(jo, "order")));
                    cmd.Parameters.Add(new SqlParameter("@IsActive", jsonObj.jsonObj.getBool(jo, "IsActive", true)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(jo, "CurrentUser")));

                    cmd.CommandText = sql;
                    
                    cmd.CommandText = sql;
                    
                    conn.Open();

                    // ret means the new identity on the insert path and the number of affected
                    // rows on the update path.
                    int ret = -1;

                    if (isNew) {
                        ret = int.Parse(cmd.ExecuteScalar().ToString());
                    }
                    else {
                        ret = cmd.ExecuteNonQuery();
                    }
                    
                    conn.Close();
                    
                    // Any value below 1 is a failure: an update that matched no row gives 0, as
                    // would an insert that returned no positive ID.
                    if (ret < 1) {
                        response.Error = true;
                        response.ErrorNumber = ret;
                        response.Result = "Could not save record";
                    }
                    else {
                        // The caller always gets the block ID. An insert returning 57 gives Result
                        // 57; an update of ID 12 that touched one row gives Result 12, not the row
                        // count.
                        response.Result = isNew ? ret : jsonObj.jsonObj.getInt(jo, "ID");
                    }
                }
            } catch (Exception ex) {
                Utils.handleException(ex, "1-pg-001004", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            
            return Utils.json(response);
        }

        /// <summary>
        /// Marks one PageContent row as deleted, matched by ID and SchoolID, and returns the
        /// affected row count.
        /// </summary>
        public System.IO.Stream web_deletePageSection(string Args) {
            Response response = new Response();
            List<object> items = new List<object>();
            Dictionary<string, object> jo = null;
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            try {
                jo = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN)) {
                    // Sets the Deleted flag and edit stamp instead of removing the row, so the row
                    // stays in PageContent.
                    cmd = new SqlCommand("UPDATE PageContent SET Deleted = 1, EditDate = GETDATE(), EditUser = @CurrentUser WHERE ID = @ID AND SchoolID = @SchoolID", conn);

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(jo, "ID")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(jo, "SchoolID")));
                    // Unlike the other methods in this class, the editing user comes from
                    // Utils.getCurrentUser() instead of the payload.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    conn.Open();

                    int ret = cmd.ExecuteNonQuery();

                    conn.Close();
                    
                    // Zero matched rows, for example a wrong ID or SchoolID, gives Error true with
                    // ErrorNumber 0; otherwise Result is the row count, normally 1.
                    if (ret < 1) {
                        response.Error = true;
                        response.ErrorNumber = ret;
                        response.Result = "Could not delete record";
                    }
                    else {
                        response.Result = ret;
                    }
                }
            } catch (Exception ex) {
                Utils.handleException(ex, "1-pg-001005", response);
            } finally {
                Utils.disposeSQL(conn, cmd, dr);
            }
            
            return Utils.json(response);
        }
    }
}
