/*
 * Implements this partial class's announcement and conversation endpoints, and each one returns a
 * JSON stream built by Utils.json. Saving an announcement reads its fields from the "params" form
 * field. Uploaded files are written and resized in a dated temporary folder and are moved to the
 * dated Uploads folder only after the web_Save_Messages procedure returns an ID of 1 or more. The
 * seen-list, delete and update endpoints pass an ID or edited fields to stored procedures over the
 * CONN_MAIN connection. Three conversation queries turn view rows into dictionaries, copying the
 * base name into any blank English-name field. Apart from the path diagnostic, each method fills a
 * Response and hands exceptions to Utils.handleException with a code string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.IO;
using WCF.Service.jsonObj;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using GemBox.Document;
using System.Drawing;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace WCF.Service
{
    public partial class TeacherGreetingService_V3 : ITeacherGreetingService_V3
    {

        /// <summary>
        /// Takes no arguments. Message fields come from the "params" form field, which defaults to
        /// "{}" so a missing field gives every default below, and attachments come from
        /// Request.Files. The order is fixed: attachments and the push image are written first so
        /// their paths can be stored with the message, and attachments leave the temporary folder
        /// only after the save reports success.
        /// </summary>
        public Stream comm_saveAnnouncement()
        {
            Response res = new Response();

            // These are declared outside the try so the finally block can dispose whatever was
            // created before an exception, whichever step threw it.
            SqlConnection con = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            SqlCommand cmdDevices = null;
            try
            {

                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));


                // Stays 0 unless the stored procedure returns a value; only that returned value
                // decides success below.
                int MessageID = 0;

                // With no uploads this collection is empty, the loop is skipped and the
                // attachments string stays "".
                HttpFileCollection hfc = HttpContext.Current.Request.Files;

                string files = "";
                // Maps each temporary path to its final Uploads path for the move after saving.
                // Dictionary.Add throws on a duplicate key, so two uploads given the same
                // generated name would end the request in the outer catch.
                Dictionary<string, string> tmpFiles = new Dictionary<string, string>();


                if (hfc != null && hfc.Count > 0)
                {
                    for (int i = 0; i < hfc.Count; i++)
                    {
                        HttpPostedFile file = hfc[i];
                        // Both folder paths are rebuilt for every file from the current date, and
                        // CreateDirectory runs only when the folder does not exist yet.
                        string serverPath = Path.Combine(Utils.getWCFPath("Uploads"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(serverPath))
                        {
                            Directory.CreateDirectory(serverPath);
                        }
                        string tmpPath = Path.Combine(Utils.getWCFPath("tmp"), "InboxUploads", DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(tmpPath))
                        {
                            Directory.CreateDirectory(tmpPath);
                        }

                        // Takes the text from the last dot onward, so "notes.v2.PDF" gives ".PDF"
                        // and a name with no dot gives "", which is then checked like any other
                        // extension.
                        int extensionIndex = file.FileName.LastIndexOf(".");
                        string imgExtension = extensionIndex >= 0 ? file.FileName.Substring(extensionIndex) : "";
                        // A rejected extension aborts the whole request, including the files from
                        // earlier loop passes already written to the temporary folder; the outer
                        // catch reports it.
                        if (Utils.isServerScript(imgExtension))
                            throw new Exception("File type is not allowed!");
                        // The stored file is named from the timestamp plus the original extension;
                        // the uploader's own file name survives only in the attachments string.
                        string imgName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + imgExtension;
                        // The URL-style path saved with the message points at the final Uploads
                        // location, not the temporary one, so it only resolves once the move below
                        // has run.
                        string virtualPath = "/Uploads/InboxUploads/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + imgName;
                        serverPath = Path.Combine(serverPath, imgName);
                        tmpPath = Path.Combine(tmpPath, imgName);


                        // Each upload is first saved to the temporary folder and resized there by
                        // Utils.ResizeFile with 768; nothing that follows depends on the result it
                        // returns.
                        file.SaveAs(tmpPath);
                        if (Utils.ResizeFile(tmpPath, 768))
                        {

                        }
                        else
                        {
                        }


                        // Commas and semicolons are stripped from the original name because they
                        // delimit the entries. For example, uploads "a,b.pdf" and "photo.jpg"
                        // produce "ab.pdf,<path1>;photo.jpg,<path2>;".
                        files = files + file.FileName.Replace(",", "").Replace(";", "") + "," + virtualPath + ";";
                        tmpFiles.Add(tmpPath, serverPath);
                        // Names use the timestamp down to ten-thousandths of a second. Pausing at
                        // least a millisecond makes the next file's timestamp, and so its name,
                        // differ from this one.
                        Thread.Sleep(1);

                    }
                }

                // Get Image
                string ImageURL = "";
                // The push image is optional. With no "ImageURL" value, ImageURL stays "" and that
                // empty string is what the procedure receives.
                if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(args, "ImageURL", "")))
                {
                    string imgName = DateTime.Now.ToString("yyyyMMddhhmmssffff") + ".png";
                    string serverPath = Path.Combine(Utils.getWCFPath("PushPhotos"), imgName);

                    // The same generated name is used under a Thumbnails subfolder, so the main
                    // image and its thumbnail share one file name.
                    string serverPtath2 = Path.Combine(Utils.getWCFPath("PushPhotos"), "Thumbnails", imgName);
                    ImageURL = "/PushPhotos/" + imgName;

                    // The request value is handed to Utils.SaveByteArrayAsImage together with both
                    // paths. A false result throws, so the message is never saved without its
                    // image.
                    if (!Utils.SaveByteArrayAsImage(serverPath, serverPtath2, jsonObj.jsonObj.getString(args, "ImageURL", "")))
                        throw new Exception("Notification Image could not be saved!");

                }


                // Approval depends on a system-wide setting. When "EnableMessageApproval" is false
                // or missing, every message is saved as approved. When it is true, the caller's
                // "Approved" flag is used, and a missing flag means false.
                Dictionary<string, object> systemParameters = SystemParameters.GetInstance().GetSystemParameters();
                bool approved = false;
                if (jsonObj.jsonObj.getBool(systemParameters, "EnableMessageApproval", false))
                {
                    approved = jsonObj.jsonObj.getBool(args, "Approved", false);
                }
                else
                {
                    approved = true;
                }

                // The using block disposes the connection even when the procedure call throws.
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();
                    cmd = new SqlCommand("web_Save_Messages", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    //input params
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    cmd.Parameters.Add(new SqlParameter("@ImageURL", ImageURL));
                    // Missing keys fall back to 0 for Religion and -1 for Gender. The ID lists are
                    // passed on as raw strings, so their format is left entirely to
                    // web_Save_Messages.
                    cmd.Parameters.Add(new SqlParameter("@Religion", jsonObj.jsonObj.getInt(args, "Religion", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Gender", jsonObj.jsonObj.getInt(args, "Gender", -1)));
                    // JSON keys and parameter names differ in spelling here (for example
                    // "SchoolIDs" feeds @SchoolsIDs), so a rename on either side has to keep this
                    // mapping in step.
                    cmd.Parameters.Add(new SqlParameter("@SchoolsIDs", jsonObj.jsonObj.getString(args, "SchoolIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@KeystagesIDs", jsonObj.jsonObj.getString(args, "KeystageIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ClassesIDs", jsonObj.jsonObj.getString(args, "ClassIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@SectionsIDs", jsonObj.jsonObj.getString(args, "SectionIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@ParentsID", jsonObj.jsonObj.getString(args, "ParentIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentsID", jsonObj.jsonObj.getString(args, "StudentIDs", "")));
                    // Each audience flag defaults to false when the key is absent.
                    cmd.Parameters.Add(new SqlParameter("@IsSchoolMessage", jsonObj.jsonObj.getBool(args, "IsSchoolMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsKeystageMessage", jsonObj.jsonObj.getBool(args, "IsKeystageMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsClassMessage", jsonObj.jsonObj.getBool(args, "IsClassMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsSectionMessage", jsonObj.jsonObj.getBool(args, "IsSectionMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsParentMessage", jsonObj.jsonObj.getBool(args, "IsParentMessage", false)));
                    cmd.Parameters.Add(new SqlParameter("@IsStudentMessage", jsonObj.jsonObj.getBool(args, "IsStudentMessage", false)));
                    // Carries the "name,path;" list built above, or "" when nothing was uploaded.
                    cmd.Parameters.Add(new SqlParameter("@Attachments", files));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(args, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Approved", approved));
                    cmd.Parameters.Add(new SqlParameter("@ShowForStudents", jsonObj.jsonObj.getBool(args, "ShowForStudents", false)));
                    // The acting user comes from the server side, not from the request body, while
                    // @CurrentComputer is always sent as "".
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // new Params
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(args, "SubjectID", 0)));
                    // Unlike the other ID lists, this JSON key has the same spelling as its
                    // parameter.
                    cmd.Parameters.Add(new SqlParameter("@SubjectsIDs", jsonObj.jsonObj.getString(args, "SubjectsIDs", "")));
                    cmd.Parameters.Add(new SqlParameter("@IsCustomStudentSubjectMessage", jsonObj.jsonObj.getBool(args, "IsCustomStudentSubjectMessage", false)));

                    // ExecuteScalar returns the first column of the first row. A null result
                    // throws on ToString and non-numeric text throws in int.Parse, and both go to
                    // the outer catch.
                    MessageID = int.Parse(cmd.ExecuteScalar().ToString());

                    // Any value below 1, such as 0 or -2, counts as failure and is passed back in
                    // ErrorNumber. The temporary files then stay where they are, because the move
                    // below is skipped.
                    if (MessageID < 1)
                    {
                        res.Error = true;
                        res.ErrorNumber = MessageID;
                        res.Result = "Could not save message";
                    }
                    else
                    {
                        res.Result = MessageID;
                    }

                    con.Close();
                }

                // Attachments are moved to the public folder only after the database row exists,
                // so their stored virtual paths never point at a message that failed to save.
                if (!res.Error)
                {
                    try
                    {
                        // A failing File.Move, for example because the destination already exists,
                        // stops the remaining moves. Those files stay in the temporary folder, and
                        // the response still reports the saved message ID.
                        foreach (string f in tmpFiles.Keys)
                        {
                            File.Move(f, tmpFiles[f]);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
                // handleException receives res so that it, not this method, marks the response
                // with the error and the code "1-communication-001005".
                Utils.handleException(ex, "1-communication-001005", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
                Utils.disposeSQL(con, cmdDevices, dr);
            }



            return Utils.json(res);
        }

        /// <summary>
        /// args is JSON text whose "ID" selects the message; a missing ID is sent to the procedure
        /// as 0. The result is one dictionary per returned row.
        /// </summary>
        public Stream comm_getAnnouncementSeenList(string args)
        {
            Response res = new Response();

            SqlConnection con = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            List<object> list = new List<object>();
            // A new dictionary is made for every row, so each list entry is a separate object
            // rather than one instance overwritten each time.
            Dictionary<string, object> dic = null;
            try
            {

                Dictionary<string, object> dicParams = Utils.parseObject(args);

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();

                    cmd = new SqlCommand("web_get_Messages_SeenList", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dicParams, "ID", 0)));
                    // A timeout of 0 lets the procedure run with no time limit.
                    cmd.CommandTimeout = 0;


                    dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        dic = new Dictionary<string, object>();
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            // Column names become keys as the procedure returns them. If two
                            // columns share a name, the later value overwrites the earlier one.
                            dic[dr.GetName(i)] = dr.GetValue(i);
                        }
                        list.Add(dic);
                    }
                    dr.Close();
                    con.Close();
                }



                // When no rows come back, the result is an empty list and no error is set.
                res.Result = list;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001006", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(res);
        }

        /// <summary>
        /// Deletes the message identified by "ID" in the JSON argument through web_Delete_Messages
        /// and reports the procedure's scalar result.
        /// </summary>
        public Stream comm_deleteAnnouncement(string args)
        {
            Response res = new Response();

            SqlConnection con = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> dicParams = Utils.parseObject(args);

                int res1 = 0;

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // All parameters are set before the connection is opened; the order does not
                    // matter, since nothing is sent until ExecuteScalar.
                    cmd = new SqlCommand("web_Delete_Messages", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dicParams, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    con.Open();

                    res1 = int.Parse(cmd.ExecuteScalar().ToString());

                    con.Close();


                    // Only negative values are failures here, so 0 is returned as a success
                    // result, unlike the save, which rejects anything below 1.
                    if (res1 < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = res1;
                        res.Result = "Could not delete message";
                    }
                    else
                    {
                        res.Result = res1;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001007", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, null);

            }
            return Utils.json(res);
        }

        /// <summary>
        /// Reads its fields from the "params" form field in the same way as the save, but takes no
        /// uploads. Removed attachments are named only through the "DeletedAttachments" string.
        /// </summary>
        public Stream comm_updateAnnouncement()
        {
            Response res = new Response();

            SqlConnection con = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> args = Utils.parseObject(jsonObj.jsonObj.getString(System.Web.HttpContext.Current.Request.Form, "params", "{}"));
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Update_Messages", con);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(args, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Message", jsonObj.jsonObj.getString(args, "Message", "")));
                    cmd.Parameters.Add(new SqlParameter("@Description", jsonObj.jsonObj.getString(args, "Description", "")));
                    cmd.Parameters.Add(new SqlParameter("@DescriptionToHtml", jsonObj.jsonObj.getString(args, "DescriptionToHtml", "")));
                    // Passed through as a raw string; which attachments it removes, and how, is
                    // decided by web_Update_Messages.
                    cmd.Parameters.Add(new SqlParameter("@DeletedAttachments", jsonObj.jsonObj.getString(args, "DeletedAttachments", "")));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    con.Open();

                    int res1 = int.Parse(cmd.ExecuteScalar().ToString());

                    con.Close();



                    // As with delete, a negative result is an error whose value becomes
                    // ErrorNumber, and 0 or above is returned as the result.
                    if (res1 < 0)
                    {
                        res.Error = true;
                        res.ErrorNumber = res1;
                        res.Result = "Could not update message";
                    }
                    else
                    {
                        res.Result = res1;
                    }

                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-communication-001008", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, null);
            }
            return Utils.json(res);
        }






        /// <summary>
        /// Returns the Uploads folder as resolved by Utils.getWCFPath next to the same folder
        /// joined onto Utils.getRootDirectory, so the two locations can be compared. The dictionary
        /// is serialized directly, without a Response wrapper.
        /// </summary>
        public Stream comm_test()
        {

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["MapPath"] = Utils.getWCFPath("Uploads");
            dic["Root"] = Path.Combine(Utils.getRootDirectory(), "Uploads");
            return Utils.json(dic);
        }



        /// <summary>
        /// Lists the student conversations for the "TeacherID" in the JSON argument, one dictionary
        /// per view row. A missing ID is sent as 0.
        /// </summary>
        public Stream comm_garnevo_getStudentsConversationsByTeacherId(string args)
        {

            Response res = new Response();
            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {

                Dictionary<string, object> oRequestObj = Utils.parseObject(args);
                List<object> lstLiveStreamObject = new List<object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();


                    // The teacher ID goes in as a parameter, not as concatenated text. Rows are
                    // sorted by NotifyTeacher descending and then newest Date first.
                    cmd = new SqlCommand("SELECT * FROM comm_vw_ConversationsMaster_Students WHERE TeacherID = @ID ORDER BY NotifyTeacher DESC, Date DESC", con);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(oRequestObj, "TeacherID", 0)));

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            // Only selected columns are copied, under fixed keys, so adding a
                            // column to the view changes nothing in the output until a line is
                            // added here.
                            dic = new Dictionary<string, object>();



                            dic["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            dic["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                            dic["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentENameShort", "");
                            // The value just stored is read back from the dictionary. A blank or
                            // whitespace-only English short name is replaced by StudentNameShort.
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            }
                            dic["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            // The "/" in this custom format is the current culture's date
                            // separator, so the text written depends on the server culture.
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            }
                            dic["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");


                            lstLiveStreamObject.Add(dic);


                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    dr.Close();
                    con.Close();
                    // The response result is set from the collected list at this point.
                    res.Result = lstLiveStreamObject;

                }

            }
            catch (Exception ex)
            {
                // The other two conversation queries in this file pass the same code string, so
                // the logged code alone does not tell which query failed.
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(res);

        }


        /// <summary>
        /// Lists student conversations for a coordinator, chosen by "UserID" from the JSON argument
        /// instead of a teacher ID.
        /// </summary>
        public Stream comm_garnevo_getStudentsConversationsByAdmin(string args)
        {

            Response res = new Response();
            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {

                Dictionary<string, object> oRequestObj = Utils.parseObject(args);
                List<object> lstLiveStreamObject = new List<object>();

                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();


                    // DISTINCT drops rows that are identical in every column. Only rows whose
                    // Rights value is '1' for this user are returned, sorted as in the teacher
                    // query.
                    cmd = new SqlCommand("SELECT DISTINCT * FROM comm_vw_ConversationsMaster_Students_Coordinator WHERE UserID = @UserID AND Rights = '1' ORDER BY NotifyTeacher DESC, Date DESC", con);
                    // The user ID is bound as a string, defaulting to "" when absent, rather than
                    // parsed as an integer.
                    cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(oRequestObj, "UserID", "")));

                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            dic = new Dictionary<string, object>();



                            dic["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            dic["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                            dic["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                            dic["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName", "");
                            // This variant also fills StudentEName, copying StudentName into it
                            // when the English name is blank.
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            }
                            dic["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");
                            dic["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                            dic["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            dic["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            }
                            dic["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            dic["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");


                            lstLiveStreamObject.Add(dic);


                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    dr.Close();
                    con.Close();
                    res.Result = lstLiveStreamObject;


                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            return Utils.json(res);

        }

        /// <summary>
        /// Lists parent conversations for the "TeacherID" in the JSON argument. Each row also
        /// carries the notification flags and the school, class and section fields.
        /// </summary>
        public Stream comm_garnevo_getParentConversationsByTeacherId(string args)
        {

            Response res = new Response();

            Dictionary<string, object> dic = null;

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {

                Dictionary<string, object> oRequestObj = Utils.parseObject(args);
                List<object> lstLiveStreamObject = new List<object>();


                using (con = Utils.getConnection(CONN_MAIN))
                {
                    con.Open();


                    // This query reads a different view from the student lists and sorts by Date
                    // descending only.
                    cmd = new SqlCommand("SELECT * FROM garnevo_comm_vw_ConversationsMaster_Parents WHERE TeacherID = @ID ORDER BY Date DESC", con);
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(oRequestObj, "TeacherID", 0)));


                    dr = cmd.ExecuteReader();

                    if (dr.HasRows)
                    {
                        while (dr.Read())
                        {
                            dic = new Dictionary<string, object>();



                            dic["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                            dic["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                            dic["ParentName"] = jsonObj.jsonObj.getString(dr, "ParentName", "");
                            dic["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                            dic["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "TeacherEName", "").Trim()))
                            {
                                dic["TeacherEName"] = jsonObj.jsonObj.getString(dr, "TeacherName", "");
                            }
                            dic["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                            dic["Date"] = String.Format("{0:dd/MM/yyyy}", dr["Date"]);
                            dic["Avatar"] = jsonObj.jsonObj.getString(dr, "Avatar", "");
                            dic["UserName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            dic["UserEName"] = jsonObj.jsonObj.getString(dr, "UserEName", "");
                            // UserEName gets the same fallback as the other English names: when
                            // blank, UserName is copied in.
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "UserEName", "").Trim()))
                            {
                                dic["UserEName"] = jsonObj.jsonObj.getString(dr, "UserName", "");
                            }
                            // The four notification flags are read as booleans and default to
                            // false when a value cannot be read.
                            dic["NotifyStudent"] = jsonObj.jsonObj.getBool(dr, "NotifyStudent", false);
                            dic["NotifyParent"] = jsonObj.jsonObj.getBool(dr, "NotifyParent", false);
                            dic["NotifyTeacher"] = jsonObj.jsonObj.getBool(dr, "NotifyTeacher", false);
                            dic["NotifyAdmin"] = jsonObj.jsonObj.getBool(dr, "NotifyAdmin", false);
                            dic["StudentID"] = jsonObj.jsonObj.getInt(dr, "StudentID", 0);
                            dic["StudentName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            dic["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentEName", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentEName", "").Trim()))
                            {
                                dic["StudentEName"] = jsonObj.jsonObj.getString(dr, "StudentName", "");
                            }
                            dic["StudentNameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentENameShort", "");
                            if (string.IsNullOrEmpty(jsonObj.jsonObj.getString(dic, "StudentENameShort", "").Trim()))
                            {
                                dic["StudentENameShort"] = jsonObj.jsonObj.getString(dr, "StudentNameShort", "");
                            }
                            dic["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                            dic["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode", "");
                            // The output key SchoolAName is filled from the view column
                            // SchoolName, so the key and the column name do not match.
                            dic["SchoolAName"] = jsonObj.jsonObj.getString(dr, "SchoolName", "");
                            dic["SchoolEName"] = jsonObj.jsonObj.getString(dr, "SchoolEName", "");

                            dic["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                            dic["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode", "");
                            dic["ClassAName"] = jsonObj.jsonObj.getString(dr, "ClassAName", "");
                            dic["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName", "");

                            dic["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                            dic["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode", "");
                            dic["SectionAName"] = jsonObj.jsonObj.getString(dr, "SectionAName", "");
                            dic["SectionEName"] = jsonObj.jsonObj.getString(dr, "SectionEName", "");




                            lstLiveStreamObject.Add(dic);


                        }
                    }
                    else
                    {
                        res.Result = "-404";
                    }

                    dr.Close();
                    con.Close();
                    res.Result = lstLiveStreamObject;


                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005074", res);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, dr);
            }

            // The result is either the row list or an error set by handleException, serialized the
            // same way as in the other endpoints.
            return Utils.json(res);
        }
    }
}
