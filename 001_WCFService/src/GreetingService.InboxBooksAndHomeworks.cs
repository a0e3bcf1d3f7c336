/*
 * Serves the student, parent and teacher operations of GreetingService that read or write the main
 * database through CONN_MAIN, and each one answers with a Response serialized by Utils.json. Most
 * handlers follow the same sequence: they check authentication.AuthenticateUser, parse the JSON
 * argument (or the "params" form field for uploads) with Utils.parseObject, and run a stored
 * procedure or parameterised SQL. They then fill either Result or the Error, ErrorNumber and
 * Result fields, and leave failures to Utils.handleException and cleanup to Utils.disposeSQL. Read
 * handlers turn rows into dictionaries with the shared readRow helper, so the column names become
 * the JSON keys. Write handlers that read back a scalar or a row count treat values below 1 as
 * failure, except web_deleteAssignment, which fails only below 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using WCF.Service.jsonObj;

namespace WCF.Service
{
    /// <summary>
    /// The IGreetingService operations that no other part holds, each written like the handlers of
    /// its area: authenticate, parse the body, a stored procedure or parameterised SQL, Utils.json.
    /// </summary>
    public partial class GreetingService : IGreetingService
    {
        #region Students and parents: inbox, badges, books

        /// <summary>The student's inbox of one subject (SubjectID), or one of its messages (MessageID).</summary>
        public Stream GetStudentSubjectInbox(string Args)
        {
            // The Response gathers either Result or the error fields, and Utils.json serializes it
            // on every exit path of this handler, including the early session failure, so the
            // client always gets the same JSON shape.
            Response response = new Response();
            // Authentication is checked before Args is parsed. On failure the handler returns at
            // once with whatever Utils.handleSessionError put into the response, and no connection
            // is opened.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            // The connection, command and reader are declared outside try so that the finally
            // block can pass them, possibly still null, to Utils.disposeSQL whether the query
            // finished or threw.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                List<object> items = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("GetStudentInboxMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Keys missing from the body reach the procedure as 0 rather than as NULL,
                    // because each getInt call defaults to 0.
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(obj, "MessageID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // readRow copies every column of the row. The line below then overwrites
                        // only Date, so every other column keeps its raw value.
                        Dictionary<string, object> item = readRow(reader);
                        // Date is read as a string and reformatted by Utils.getAppDate. When the
                        // result is "01/01/1900", the same value that web_saveAssignments stores
                        // for an empty DueDate, the client gets an empty string instead of that
                        // date.
                        string date = Utils.getAppDate(jsonObj.jsonObj.getString(reader, "Date", ""));
                        item["Date"] = date == "01/01/1900" ? "" : date;
                        items.Add(item);
                    }
                    // The reader is closed before the connection. The same objects are also passed
                    // to Utils.disposeSQL in finally, which covers the path where an exception
                    // skips these lines.
                    reader.Close();
                    conn.Close();
                }
                response.Result = items;
            }
            catch (Exception e)
            {
                // The code string goes to Utils.handleException together with the exception, which
                // fills the response. Each handler in this file passes a different code, so the
                // code identifies which operation failed.
                Utils.handleException(e, "1-std-001101", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>A child's subjects for the parents' app, each with its inbox badge (1 while unread) and the total.</summary>
        public Stream mob_Get_ParentSubjectInboxBadges(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                List<object> subjects = new List<object>();
                int total = 0;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Get_TeachersWithBadges", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // A row counts as unread when IsRead is false or missing, since getBool
                        // defaults to false. For three rows with IsRead true, false and missing,
                        // the badges are 0, 1 and 1, and total becomes 2.
                        int badge = jsonObj.jsonObj.getBool(reader, "IsRead", false) ? 0 : 1;
                        total += badge;
                        // Only these six keys are sent for each subject, unlike the readRow
                        // handlers, which pass every column of the procedure's result through.
                        subjects.Add(new Dictionary<string, object>
                        {
                            { "SubjectName", jsonObj.jsonObj.getString(reader, "SubjectName", "") },
                            { "SubjectEName", jsonObj.jsonObj.getString(reader, "SubjectEName", "") },
                            { "TeacherID", jsonObj.jsonObj.getInt(reader, "TeacherID", 0) },
                            { "TeacherName", jsonObj.jsonObj.getString(reader, "TeacherName", "") },
                            { "TeacherEName", jsonObj.jsonObj.getString(reader, "TeacherEName", "") },
                            { "Badge", badge }
                        });
                    }
                    reader.Close();
                    conn.Close();
                }
                // Result has the shape {"Inbox": total, "Subjects": [...]}. When the procedure
                // returns no rows, Inbox is 0 and Subjects is an empty list.
                response.Result = new Dictionary<string, object> { { "Inbox", total }, { "Subjects", subjects } };
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001101", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>Marks a message of the parent's inbox as read, as web_readStudentMessage does for a student.</summary>
        public Stream web_readParentMessage(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_MessagesReadByParent", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@MessageID", jsonObj.jsonObj.getInt(obj, "MessageID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(obj, "ParentID", 0)));
                    // CurrentUser comes from Utils.getCurrentUser and CurrentComputer is always an
                    // empty string, the same pair that every writing procedure in this file
                    // receives.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // ExecuteNonQuery returns the number of rows the procedure reports as
                    // affected, and that number alone decides between success and failure here.
                    int res = cmd.ExecuteNonQuery();
                    // Any count below 1 is a failure. ErrorNumber takes the count itself, so a
                    // message that matched nothing gives ErrorNumber 0, and Result is emptied
                    // instead of set to true.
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
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001102", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>The books order of a student: the books of his class with what is ordered of each.</summary>
        public Stream web_getStudentBooksOrder(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                List<object> items = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Get_StudentBooksOrder", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each row is passed through unchanged, so any column the procedure adds
                        // or renames changes the JSON keys the client receives.
                        items.Add(readRow(reader));
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001102", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>Saves a student's books order: Books is "BookID,Quantity;..."; answers the order's ID.</summary>
        public Stream web_saveBooksOrderInfo(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_BooksOrderInfo", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Books", jsonObj.jsonObj.getString(obj, "Books", "")));
                    cmd.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(obj, "Notes", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // ExecuteScalar reads the first column of the first row, and its text is
                    // parsed as an int. If no row comes back, the null result makes ToString
                    // throw; if the text is not numeric, int.Parse throws FormatException. Both
                    // cases end in the catch block.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    // An ID below 1 is reported as an error with that value as ErrorNumber. A
                    // positive ID becomes Result, so the client can use it as the order's ID in
                    // later calls such as web_confirmBookOrder.
                    if (ID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not save books order";
                    }
                    else
                    {
                        response.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001103", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>Confirms a saved books order (ID) of the student.</summary>
        public Stream web_confirmBookOrder(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> obj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Confirm_BookOrder", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The procedure's scalar is parsed the same way as in web_saveBooksOrderInfo.
                    // A missing or non-numeric value throws and is handled in the catch block.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    // Values below 1 become ErrorNumber with a fixed message. Any positive value
                    // is returned unchanged as Result.
                    if (result < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = result;
                        response.Result = "Could not confirm books order";
                    }
                    else
                    {
                        response.Result = result;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-std-001104", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        #endregion

        #region Parents: contract steps and the Covid fund

        /// <summary>Sends a new verification code by SMS to the parent's ContactMobileSMS (like web_updateParentProfile does).</summary>
        public Stream web_generateVerificationCode(string Args)
        {
            // This handler opens no connection itself. All the work happens in
            // generateAndSendParentVerificationCode, and Result is true once that call returns
            // without throwing.
            Response rs = new Response();
            try
            {
                Dictionary<string, object> arg = Utils.parseObject(Args);
                // A missing ID or CurrentSchool is passed as 0 and a missing ContactMobileSMS as
                // an empty string; the helper receives them unchanged.
                generateAndSendParentVerificationCode(jsonObj.jsonObj.getInt(arg, "ID", 0), jsonObj.jsonObj.getString(arg, "ContactMobileSMS", ""), jsonObj.jsonObj.getInt(arg, "CurrentSchool", 0));
                rs.Result = true;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-con-001101", rs);
            }
            return Utils.json(rs);
        }

        /// <summary>Marks the parent's mobile verified when Code is the code that was sent to it.</summary>
        public Stream web_verifyParentPhoneNumber(string Args)
        {
            Response rs = new Response();
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> arg = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // The update requires a non-empty stored code; ISNULL turns a NULL code into
                    // '' for that test. An empty or missing Code therefore never matches a parent
                    // whose stored code is null or empty, and DidVerifyMobile is set only on an
                    // exact match for that ID.
                    cmd = new SqlCommand("UPDATE Std_Father SET DidVerifyMobile = 1 WHERE ID = @ID AND ISNULL(MobileVerificationCode, '') <> '' AND MobileVerificationCode = @Code", conn);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arg, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(arg, "Code", "")));
                    // The connection is opened only after the command and its parameters are
                    // built, and it is closed before the response is filled.
                    conn.Open();
                    int result = cmd.ExecuteNonQuery();
                    conn.Close();
                    // Zero affected rows covers a wrong code, an unknown ID and a parent with no
                    // stored code alike. All three give the same ErrorNumber, -1, and the same
                    // message.
                    if (result < 1)
                    {
                        rs.Error = true;
                        rs.ErrorNumber = -1;
                        rs.Result = "Incorrect verification code";
                    }
                    else
                    {
                        rs.Result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-con-001102", rs);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(rs);
        }

        /// <summary>
        /// Sends the Covid19 fund form that the parent uploads (the request's files, with Name and Code in
        /// its "params") to the fund's mail account.
        /// </summary>
        public Stream sendCovidEmailForm()
        {
            Response r = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }
            try
            {
                // The files come from the multipart request itself, which is why this operation
                // takes no Args string.
                HttpFileCollection files = HttpContext.Current.Request.Files;
                // Name and Code come from the JSON in the form field "params". Its default "{}"
                // parses to an empty dictionary, so both values then become empty strings.
                Dictionary<string, object> Args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                List<object> attachments = new List<object>();
                // Uploads go into one folder per day under the service's tmp path.
                // Directory.CreateDirectory does nothing when the folder already exists.
                string folder = Path.Combine(Utils.getWCFPath("tmp"), "CovidDocuments", DateTime.Now.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(folder);
                for (int i = 0; i < files.Count; i++)
                {
                    // Utils.isServerScript judges each file by its client file name. A single
                    // rejected file throws, which stops the loop before the mail is sent, and the
                    // request ends in handleException.
                    if (Utils.isServerScript(files[i].FileName))
                    {
                        throw new Exception("File type is not allowed");
                    }
                    // Path.GetFileName drops any directory part a browser sends with the name. The
                    // timestamp prefix keeps two uploads with the same name from overwriting each
                    // other.
                    string path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMddhhmmssffff") + "_" + Path.GetFileName(files[i].FileName));
                    files[i].SaveAs(path);
                    attachments.Add(path);
                    // The 1 ms pause lets the next file's timestamp, which runs to ten-thousandths
                    // of a second, differ from this one. Without it, files saved in quick
                    // succession could get the same prefix.
                    System.Threading.Thread.Sleep(1);
                }
                // The same configured account is used both to log in and as the recipient, so the
                // fund's mailbox receives the form from itself.
                string account = Utils.getConfiguration("covid_email_username");
                // The body is HTML markup, so Name and Code are HTML-encoded and any characters
                // they contain are shown as text.
                string body = "<p>" + HttpUtility.HtmlEncode(jsonObj.jsonObj.getString(Args, "Name", "")) + " (" + HttpUtility.HtmlEncode(jsonObj.jsonObj.getString(Args, "Code", "")) + ")</p>";
                Utils.sendEmailWithAccount(account, Utils.getConfiguration("covid_email_password"), account, "Covid19 Fund Form", body, attachments, true);
                r.Result = true;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-sisdef-50002", r);
            }
            return Utils.json(r);
        }

        #endregion

        #region Teachers: announcements, assignments, daily homeworks, badges

        /// <summary>The announcements (messages) of the current user, as comm_garnevo_getAnnouncements answers them.</summary>
        public Stream web_getAnnouncements()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                List<object> items = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // web_GetMessages is called with the current user and 0 for both SubjectID and
                    // MessageType, which are not taken from the request.
                    cmd = new SqlCommand("web_GetMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", 0));
                    cmd.Parameters.Add(new SqlParameter("@MessageType", 0));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = readRow(reader);
                        // Title is set to a copy of the Message column, so the client receives
                        // both keys. If the procedure has no Message column, the indexer throws
                        // and the request ends in the catch block.
                        row["Title"] = reader["Message"].ToString();
                        items.Add(row);
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-tch-001101", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves an assignment from the request's form ("params") and files, as web_saveResources saves a
        /// resource: the files go to Uploads/AssignmentUploads once the assignment is saved.
        /// </summary>
        public Stream web_saveAssignments()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                HttpFileCollection files = HttpContext.Current.Request.Files;
                // The assignment's fields come from the JSON in the form field "params"; a missing
                // field parses to an empty dictionary, and each value then takes its default.
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                string attachments = "";
                Dictionary<string, string> tempFiles = new Dictionary<string, string>();
                // The day is computed once, so every file of one request lands in the same dated
                // folder even if the request runs past midnight.
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                for (int i = 0; files != null && i < files.Count; i++)
                {
                    HttpPostedFile file = files[i];
                    // Each file has a final folder under Uploads and a matching temp folder under
                    // tmp, both named after the same day, so a temp path maps directly to its
                    // final path.
                    string folder = Path.Combine(Utils.getWCFPath("Uploads"), "AssignmentUploads", day);
                    string tempFolder = Path.Combine(Utils.getWCFPath("tmp"), "AssignmentUploads", day);
                    Directory.CreateDirectory(folder);
                    Directory.CreateDirectory(tempFolder);
                    // The extension is taken from the last dot, so "report.final.pdf" keeps
                    // ".pdf". A name without a dot gets no extension at all.
                    int dot = file.FileName.LastIndexOf(".");
                    if (Utils.isServerScript(file.FileName))
                    {
                        throw new Exception("File type is not allowed");
                    }
                    // The stored name is only the timestamp plus the extension. The client's
                    // original name survives only in the attachments string.
                    string fileName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + (dot >= 0 ? file.FileName.Substring(dot) : "");
                    string tempPath = Path.Combine(tempFolder, fileName);
                    // The file is saved to tmp and resized there by Utils.ResizeFile before the
                    // assignment exists in the database.
                    file.SaveAs(tempPath);
                    Utils.ResizeFile(tempPath, 768);
                    // Entries take the form "name,path;" with commas and semicolons removed from
                    // the name because they are the separators. For example, "a,b;c.pdf" becomes
                    // "abc.pdf,/Uploads/AssignmentUploads/<day>/<stamp>.pdf;".
                    attachments += file.FileName.Replace(",", "").Replace(";", "") + ",/Uploads/AssignmentUploads/" + day + "/" + fileName + ";";
                    // The map is keyed by temp path and gives the final path. A repeated timestamp
                    // would make Add throw on a duplicate key, which the pause at the end of the
                    // loop avoids.
                    tempFiles.Add(tempPath, Path.Combine(folder, fileName));
                    System.Threading.Thread.Sleep(1); // To prevent repeated file names
                }

                Dictionary<string, object> sysParameters = SystemParameters.GetInstance().GetSystemParameters();
                // When the system parameter EnableAssigmentApproval is on, the client's Approved
                // value is used, and 0 when it is missing. When the parameter is off or missing,
                // every saved assignment gets Approved = 1.
                int approved = jsonObj.jsonObj.getBool(sysParameters, "EnableAssigmentApproval", false) ? jsonObj.jsonObj.getInt(parameters, "Approved", 0) : 1;
                string dueDate = jsonObj.jsonObj.getString(parameters, "DueDate", "");

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_Assignment", conn);
                    // The save procedure is given 60 seconds instead of the default command
                    // timeout.
                    cmd.CommandTimeout = 60;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Title", jsonObj.jsonObj.getString(parameters, "Title", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(parameters, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(parameters, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(parameters, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(parameters, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(parameters, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(parameters, "SubjectID", 0)));
                    // An empty DueDate is sent as "01/01/1900" through Utils.getSQLDate, the same
                    // date that GetStudentSubjectInbox shows as empty.
                    cmd.Parameters.Add(new SqlParameter("@DueDate", Utils.getSQLDate(dueDate == "" ? "01/01/1900" : dueDate)));
                    cmd.Parameters.Add(new SqlParameter("@Grade", jsonObj.jsonObj.getFloat(parameters, "Grade", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Link", jsonObj.jsonObj.getString(parameters, "Link", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link2", jsonObj.jsonObj.getString(parameters, "Link2", "")));
                    cmd.Parameters.Add(new SqlParameter("@Link3", jsonObj.jsonObj.getString(parameters, "Link3", "")));
                    cmd.Parameters.Add(new SqlParameter("@Attachments", attachments));
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(parameters, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@IsActivity", jsonObj.jsonObj.getBool(parameters, "IsActivity", false)));
                    cmd.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(parameters, "ActivityID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ScheduleToAssignInTheFuture", jsonObj.jsonObj.getBool(parameters, "ScheduleToAssignInTheFuture", false)));
                    cmd.Parameters.Add(new SqlParameter("@PostDate", jsonObj.jsonObj.getString(parameters, "PostDate", "")));
                    cmd.Parameters.Add(new SqlParameter("@PostTime", jsonObj.jsonObj.getString(parameters, "PostTime", "")));
                    cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(parameters, "GenderID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(parameters, "ReligionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectUnitID", jsonObj.jsonObj.getInt(parameters, "SubjectUnitID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CustomStudents", jsonObj.jsonObj.getBool(parameters, "CustomStudents", false)));
                    // The procedure's @CustomStudentsDetails value is read from the body key
                    // StrCustomStudentsDetails, not from a key of the same name.
                    cmd.Parameters.Add(new SqlParameter("@CustomStudentsDetails", jsonObj.jsonObj.getString(parameters, "StrCustomStudentsDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedCustomStudents", jsonObj.jsonObj.getString(parameters, "DeletedCustomStudents", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The scalar is parsed as in the other save handlers; a missing or non-numeric
                    // value throws before any file is moved.
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    // The connection is closed before the files are moved, so the moves below
                    // never hold the database open.
                    conn.Close();
                    if (ID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not save assignment";
                    }
                    else
                    {
                        response.Result = ID;
                        // Files move from tmp to Uploads only after the procedure returns a
                        // positive ID. When the save fails, the temp copies stay in tmp and
                        // nothing is written to the Uploads folder.
                        foreach (string tempFile in tempFiles.Keys)
                        {
                            File.Move(tempFile, tempFiles[tempFile]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005101", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>Saves the grades of an assignment (AssignmentID), one per item of Grades ({StudentID, strParams}).</summary>
        public Stream web_saveGradeAssignments(string Arg)
        {
            Response resp = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(resp);
                return Utils.json(resp);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> Args = Utils.parseObject(Arg);
                int saved = 0;
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Grades must parse to an ArrayList whose items are dictionaries; any other
                    // shape throws InvalidCastException and ends in the catch block. A missing
                    // Grades key gives an empty list, so nothing is saved and Result is 0.
                    foreach (Dictionary<string, object> grade in (ArrayList)jsonObj.jsonObj.getValue(Args, "Grades", new ArrayList()))
                    {
                        // A new command is built for each grade on the one open connection.
                        // AssignmentID comes from the top level of the body, so every grade is
                        // saved against the same assignment.
                        cmd = new SqlCommand("web_SaveStudent_AssignmentsGrade", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(grade, "StudentID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@strParams", jsonObj.jsonObj.getString(grade, "strParams", "")));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                        int result = int.Parse(cmd.ExecuteScalar().ToString());
                        // The first failure stops the loop, and grades saved before it stay saved
                        // because no transaction wraps the loop. With three grades where the
                        // second returns 0, the first grade is kept, the third is never sent, and
                        // ErrorNumber is 0.
                        if (result < 1)
                        {
                            resp.Error = true;
                            resp.ErrorNumber = result;
                            resp.Result = "Could not save assignments grades ";
                            break;
                        }
                        saved++;
                    }
                    conn.Close();
                }
                // Result becomes the count of saved grades only when no grade failed; otherwise it
                // keeps the failure message.
                if (!resp.Error)
                {
                    resp.Result = saved;
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005102", resp);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(resp);
        }

        /// <summary>Sets an assignment's Status and/or Cancelled (those of the two that the body holds).</summary>
        public Stream web_updateAssignmentStatus(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand();
                    List<string> fieldValues = new List<string>();
                    // Column names come only from this fixed list, never from the body. The body
                    // decides just which of the two are set, and the values always travel as
                    // parameters.
                    foreach (string field in new[] { "Status", "Cancelled" })
                    {
                        if (parameters.ContainsKey(field))
                        {
                            // A key that is present is included even when its value is null;
                            // getInt then supplies 0 for it.
                            fieldValues.Add(field + " = @" + field);
                            cmd.Parameters.Add(new SqlParameter("@" + field, jsonObj.jsonObj.getInt(parameters, field, 0)));
                        }
                    }
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Connection = conn;
                    // For {"ID": 5, "Status": 2} the text is "UPDATE Assignments SET Status =
                    // @Status WHERE ID = @ID". With both keys present it becomes "SET Status =
                    // @Status,Cancelled = @Cancelled".
                    cmd.CommandText = "UPDATE Assignments SET " + String.Join(",", fieldValues) + " WHERE ID = @ID";
                    int rows = cmd.ExecuteNonQuery();
                    // An ID that matches no assignment updates 0 rows, which is reported as an
                    // error with ErrorNumber 0.
                    if (rows < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = rows;
                        response.Result = "Could not update status";
                    }
                    else
                    {
                        response.Result = true;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005103", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Deletes an assignment through web_Delete_Assignment. Any negative scalar is an error,
        /// -303 gets its own message about students who already submitted or completed the
        /// assignment, and 0 or above is returned as Result.
        /// </summary>
        public Stream web_deleteAssignment(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Delete_Assignment", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(parameters, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    // The threshold here is below 0, not below 1 as in the save handlers, so a
                    // scalar of 0 counts as success.
                    if (ID < 0)
                    {
                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = ID == -303 ? "Some students have already submitted or marked this assignment as done" : "Could not delete assignment";
                    }
                    else
                    {
                        response.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005104", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>The subjects of a section (SchoolID, ClassID, SectionID) to fill daily homeworks in.</summary>
        public Stream web_getDailyHomeworksBlank(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Arg);
                List<object> items = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // The procedure has the same name as this operation and receives only the
                    // three section keys, each defaulting to 0.
                    cmd = new SqlCommand("web_getDailyHomeworksBlank", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID", 0)));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        items.Add(readRow(reader));
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006101", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// The daily homeworks of a section on EntryDate, each with the other sections that got the same
        /// homework from its teacher (_additionalClasses, from getDailyHomeworksCopies).
        /// </summary>
        public Stream web_getDailyHomeworks(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Arg);
                // EntryDate is converted once with Utils.getSQLDate, and the same value is used
                // both in the query and in every copies lookup below.
                string entryDate = Utils.getSQLDate(jsonObj.jsonObj.getString(args, "EntryDate", ""));
                List<object> items = new List<object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // CONVERT(DATE, ...) on both sides compares only the day, so any time part in
                    // stored EntryDate values is ignored. Rows come back highest ID first.
                    cmd = new SqlCommand("SELECT * FROM web_vwDailyHomeworks WHERE ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND CONVERT(DATE, EntryDate) = CONVERT(DATE, @EntryDate) ORDER BY ID DESC", conn);
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(args, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(args, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(args, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@EntryDate", entryDate));
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Dictionary<string, object> item = readRow(reader);
                        // Both dates are reformatted to dd/MM/yyyy, replacing the raw values
                        // readRow put into the item.
                        item["EntryDate"] = string.Format("{0:dd/MM/yyyy}", reader["EntryDate"]);
                        item["RequiredDate"] = string.Format("{0:dd/MM/yyyy}", reader["RequiredDate"]);
                        items.Add(item);
                    }
                    reader.Close();
                    conn.Close();
                }
                // The copies are looked up after the reader is closed and the connection's using
                // block has ended, with one getDailyHomeworksCopies call per homework.
                foreach (Dictionary<string, object> item in items)
                {
                    // The class, section, teacher, Given and Required values come from each row,
                    // while IsCoordinator comes from the request and is the same for every row.
                    item["_additionalClasses"] = getDailyHomeworksCopies(jsonObj.jsonObj.getInt(item, "ClassID", 0), jsonObj.jsonObj.getInt(item, "SectionID", 0), jsonObj.jsonObj.getInt(item, "TeacherID", 0),
                        entryDate, jsonObj.jsonObj.getString(item, "Given", ""), jsonObj.jsonObj.getString(item, "Required", ""), jsonObj.jsonObj.getBool(args, "IsCoordinator", false));
                }
                response.Result = items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006102", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves a daily homework from the request's form ("params"); a new one is saved as well for each
        /// section of its _additionalClasses ({ID: section, ClassID, SchoolID}). Answers the homework's ID.
        /// </summary>
        public Stream web_saveDailyHomeworks()
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> parameters = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));
                // The list starts with the parameters dictionary itself, so the first save is
                // always the homework the client sent.
                List<Dictionary<string, object>> sections = new List<Dictionary<string, object>> { parameters };
                // Copies are added only for a new homework, where ID is 0. Editing an existing
                // homework saves just that one, and any _additionalClasses in the body are
                // ignored.
                if (jsonObj.jsonObj.getInt(parameters, "ID", 0) == 0)
                {
                    foreach (Dictionary<string, object> copy in (ArrayList)jsonObj.jsonObj.getValue(parameters, "_additionalClasses", new ArrayList()))
                    {
                        // Each copy is a new dictionary cloned from parameters, with SchoolID,
                        // ClassID and SectionID taken from the entry; the entry's ID key is the
                        // section. For [{"ID": 4, "ClassID": 2, "SchoolID": 1}], two saves run,
                        // the second with SectionID 4 and ID still 0. An entry missing one of
                        // these keys throws KeyNotFoundException before anything is saved.
                        sections.Add(new Dictionary<string, object>(parameters) { ["SchoolID"] = copy["SchoolID"], ["ClassID"] = copy["ClassID"], ["SectionID"] = copy["ID"] });
                    }
                }
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // Every save runs on the one open connection, with a new command for each
                    // section.
                    foreach (Dictionary<string, object> section in sections)
                    {
                        cmd = new SqlCommand("web_Save_DailyHomework", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(section, "ID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@Given", jsonObj.jsonObj.getString(section, "Given", "")));
                        cmd.Parameters.Add(new SqlParameter("@Required", jsonObj.jsonObj.getString(section, "Required", "")));
                        cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(section, "TeacherID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(section, "SchoolID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(section, "ClassID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(section, "SectionID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(section, "SubjectID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@EntryDate", Utils.getSQLDate(jsonObj.jsonObj.getString(section, "EntryDate", ""))));
                        cmd.Parameters.Add(new SqlParameter("@RequiredDate", Utils.getSQLDate(jsonObj.jsonObj.getString(section, "RequiredDate", ""))));
                        cmd.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(section, "TeacherIDType", 0)));
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                        int ID = int.Parse(cmd.ExecuteScalar().ToString());
                        // The first failure stops the loop. Sections saved before it stay saved,
                        // and the ID already placed in Result is replaced by the failure message.
                        if (ID < 1)
                        {
                            response.Error = true;
                            response.ErrorNumber = ID;
                            response.Result = "Could not save daily homework";
                            break;
                        }
                        // Reference equality picks out the first entry, since copies are separate
                        // dictionaries. Result is therefore the ID of the homework the client
                        // sent, not of a copy.
                        if (section == parameters)
                        {
                            response.Result = ID;
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-006103", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>Saves the action that a teacher took with a student's parents; answers its ID.</summary>
        public Stream web_saveStudentsParentsActionTaken(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("web_Save_StudentsParentsActionTaken", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(args, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ActionTaken", jsonObj.jsonObj.getString(args, "ActionTaken", "")));
                    cmd.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(args, "Notes", "")));
                    // Date goes through Utils.getSQLDate like the other client dates in this file;
                    // a missing Date is passed to it as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@Date", Utils.getSQLDate(jsonObj.jsonObj.getString(args, "Date", ""))));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    int ID = int.Parse(cmd.ExecuteScalar().ToString());
                    if (ID < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = ID;
                        response.Result = "Could not save action taken";
                    }
                    else
                    {
                        response.Result = ID;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-tch-001102", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd);
            }
            return Utils.json(response);
        }

        /// <summary>A teacher's unread badges (TeacherBadges, which web_teachers_updateBadge clears), counted by kind.</summary>
        public Stream web_teachers_getBadges(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conn = null;
            SqlCommand cmd = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, object> args = Utils.parseObject(Args);
                Dictionary<string, object> badges = new Dictionary<string, object>();
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    // COUNT ignores NULLs, and each CASE yields 1 only when its flag is 1, so each
                    // column counts one kind of badge. A NULL IsRead counts as unread. For two
                    // unread assignment rows and one unread resource row, the result is
                    // Assignments 2, Resources 1 and 0 for the other three.
                    cmd = new SqlCommand(@"SELECT COUNT(CASE WHEN IsAssignment = 1 THEN 1 END) AS Assignments, COUNT(CASE WHEN IsResource = 1 THEN 1 END) AS Resources,
                                            COUNT(CASE WHEN IsNotification = 1 THEN 1 END) AS Notifications, COUNT(CASE WHEN IsStudentNote = 1 THEN 1 END) AS StudentNotes,
                                            COUNT(CASE WHEN IsTeacherDoc = 1 THEN 1 END) AS TeacherDocs
                                            FROM TeacherBadges WHERE TeacherID = @TeacherID AND ISNULL(IsRead, 0) = 0", conn);
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    reader = cmd.ExecuteReader();
                    // An aggregate with no GROUP BY always returns exactly one row, so the loop
                    // runs once. A teacher with no unread badges gets five zero counts rather than
                    // an empty dictionary.
                    while (reader.Read())
                    {
                        badges = readRow(reader);
                    }
                    reader.Close();
                    conn.Close();
                }
                response.Result = badges;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-tch-001103", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, reader);
            }
            return Utils.json(response);
        }

        #endregion

        /// <summary>The current row of reader as a dictionary of its columns.</summary>
        private static Dictionary<string, object> readRow(SqlDataReader reader)
        {
            // The keys keep the reader's column order; callers such as the inbox and homework
            // handlers add to or overwrite entries of this dictionary after it is built.
            Dictionary<string, object> row = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Columns with the same name overwrite earlier ones, so only the last survives. A
                // SQL NULL is stored as DBNull.Value, since GetValue returns that instead of null.
                row[reader.GetName(i)] = reader.GetValue(i);
            }
            return row;
        }
    }
}
