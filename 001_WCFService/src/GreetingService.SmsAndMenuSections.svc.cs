/*
 * Exposes service endpoints for updating hall reservation status, reading hall reservation
 * requirements and a marks report, sending SMS login details to parents and students, saving a
 * favourite section and building a two-level menu, plus two test endpoints for a contract report
 * and an SMS. Most endpoints follow the same path: AuthenticateUser("") must pass first, the Arg
 * JSON text is parsed into a dictionary, parameterised SQL runs against CONN_MAIN, rows become
 * dictionaries in a Response, and Utils.json turns that Response into the returned Stream. Errors
 * go to Utils.handleException, usually with a short code string, so callers get a JSON error
 * instead of a fault. The menu endpoint calls getSubSections once for each top-level row it reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using GemBox.Document;
using Newtonsoft.Json;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;
using System.Web;
using WCF.Service.jsonObj;
using System.Web.UI.WebControls;


namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        #region Approve and Rejects HallsReservations
        /// <summary>
        /// Sets HallsReservations.Status for one row inside a transaction. Arg is a JSON object
        /// such as {"ID": 12, "Status": 2}; missing keys become 0 through getInt's default.
        /// </summary>
        public Stream web_ApproveOrRejectsReservation(string Arg)
        {
            Response response = new Response();
            // An unauthenticated caller gets a session-error JSON response, and no connection is
            // opened.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection conSql = null;
            SqlCommand comSql = null;
            SqlTransaction tran = null;
            SqlDataReader reader = null;
            try
            {
                Dictionary<string, dynamic> dicSql = Utils.parseObject(Arg);
                using (conSql = Utils.getConnection(CONN_MAIN))
                {
                    conSql.Open();
                    // ReadUncommitted only affects what this transaction reads; the single UPDATE
                    // still takes its usual write locks.
                    using (tran = conSql.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        comSql = new SqlCommand(@"UPDATE HallsReservations SET Status = @Status WHERE ID = @ID", conSql, tran);

                        // With no matching ID (for example when ID falls back to 0), no rows are
                        // affected, and the check below turns that into an ApplicationException.
                        comSql.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(dicSql, "Status", 0)));
                        comSql.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dicSql, "ID", 0)));

                        // Zero affected rows is treated as a failure, so the caller gets an error
                        // instead of a silent success for an unknown ID.
                        if (comSql.ExecuteNonQuery() < 1)
                            throw new ApplicationException("Could not Halls Reservations Status!");

                        response.Result = true;

                        // Result is set before Commit, but an exception thrown by Commit still
                        // reaches a catch block, where handleException fills the response.
                        tran.Commit();
                    }
                    conSql.Close();
                }
            }
            catch (ApplicationException ex)
            {

                // After a commit or rollback, SqlTransaction.Connection is null. The check keeps
                // Rollback from running on a transaction that has already finished, which would
                // throw a second time inside the catch.
                if (tran != null && tran.Connection != null)
                    tran.Rollback();

                if (conSql != null)
                    conSql.Close();

                Utils.handleException(ex, response);

            }
            catch (Exception ex)
            {

                // Other exceptions get no explicit rollback here; disposing an uncommitted
                // SqlTransaction in the using block already rolls it back.
                Utils.handleException(ex, response);

            }
            finally
            {

                // Runs on every path, including after the using blocks have already disposed the
                // connection.
                Utils.disposeSQL(conSql, comSql, reader);

            }

            return Utils.json(response);
        }
        #endregion

        #region Halls
        /// <summary>
        /// Returns one dictionary per requirement row for a single hall reservation, read from a
        /// stored procedure. Numeric, text and flag columns go through typed getters with 0, "" or
        /// false defaults.
        /// </summary>
        public Stream web_Get_HallReservationRequirementsDetails(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conSql = null;
            SqlDataReader reader = null;
            SqlCommand comSql = null;
            List<dynamic> lstResult = new List<dynamic>();
            Dictionary<string, dynamic> dicResult = null;

            // This parse runs outside the try block, so its failure is not turned into the JSON
            // error response below.
            Dictionary<string, dynamic> dicSql = Utils.parseObject(Arg);
            try
            {
                using (conSql = Utils.getConnection(CONN_MAIN))
                {
                    conSql.Open();
                    comSql = new SqlCommand("web_Get_HallReservationRequirementsDetails", conSql);
                    comSql.CommandType = CommandType.StoredProcedure;
                    // A missing HallReservationID key sends 0 to the procedure.
                    comSql.Parameters.Add(new SqlParameter("@HallReservationID", jsonObj.jsonObj.getInt(dicSql, "HallReservationID", 0)));
                    reader = comSql.ExecuteReader();
                    while (reader.Read())
                    {
                        dicResult = new Dictionary<string, dynamic>();
                        dicResult["ID"] = jsonObj.jsonObj.getInt(reader, "ID", 0);
                        dicResult["HallReservationRequirementID"] = jsonObj.jsonObj.getInt(reader, "HallReservationRequirementID", 0);
                        dicResult["HallReservationRequirementCode"] = jsonObj.jsonObj.getString(reader, "HallReservationRequirementCode", "");
                        dicResult["HallReservationRequirementName"] = jsonObj.jsonObj.getString(reader, "HallReservationRequirementName", "");
                        dicResult["HallReservationRequirementEName"] = jsonObj.jsonObj.getString(reader, "HallReservationRequirementEName", "");
                        // Qty and Amount are read as floats, so fractional quantities and amounts
                        // survive into the JSON.
                        dicResult["Qty"] = jsonObj.jsonObj.getFloat(reader, "Qty", 0);
                        dicResult["Amount"] = jsonObj.jsonObj.getFloat(reader, "Amount", 0);
                        dicResult["Notes"] = jsonObj.jsonObj.getString(reader, "Notes", "");
                        dicResult["Checked"] = jsonObj.jsonObj.getBool(reader, "Checked", false);
                        lstResult.Add(dicResult);
                    }
                    reader.Close();
                    conSql.Close();
                }
                response.Result = lstResult;
            }
            catch (Exception ex)
            {
                // The code string identifies this endpoint in the error that handleException
                // records.
                Utils.handleException(ex, "3-activity-0009", response);
            }
            finally
            {
                Utils.disposeSQL(conSql, comSql, reader);
            }

            return Utils.json(response);
        }
        #endregion

        #region web_getMarksDetailsAmericanGrading
        /// <summary>
        /// Runs the American grading marks report for a term, school, class, section and subject.
        /// Each row keeps every column under its own name and adds eight display titles.
        /// </summary>
        public Stream web_getMarksDetailsAmericanGrading(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conSql = null;
            SqlDataReader reader = null;
            SqlCommand comSql = null;
            List<dynamic> lstResult = new List<dynamic>();
            Dictionary<string, dynamic> dicResult = null;

            Dictionary<string, dynamic> dicSql = Utils.parseObject(Arg);
            try
            {
                using (conSql = Utils.getConnection(CONN_MAIN))
                {
                    conSql.Open();
                    comSql = new SqlCommand("web_MarksDetailsAmericanGradingReport", conSql);
                    comSql.CommandType = CommandType.StoredProcedure;
                    // SelectedTerm, SchoolID, SectionID, SectionID2 and SubjectID default to 0;
                    // ClassCode, ClassCode2, MarkField and User default to "". What those defaults
                    // select is decided by the procedure.
                    comSql.Parameters.Add(new SqlParameter("@SelectedTerm", jsonObj.jsonObj.getInt(dicSql, "SelectedTerm", 0)));
                    comSql.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(dicSql, "SchoolID", 0)));
                    comSql.Parameters.Add(new SqlParameter("@ClassCode", jsonObj.jsonObj.getString(dicSql, "ClassCode", "")));
                    comSql.Parameters.Add(new SqlParameter("@ClassCode2", jsonObj.jsonObj.getString(dicSql, "ClassCode2", "")));
                    comSql.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(dicSql, "SectionID", 0)));
                    comSql.Parameters.Add(new SqlParameter("@SectionID2", jsonObj.jsonObj.getInt(dicSql, "SectionID2", 0)));
                    comSql.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(dicSql, "SubjectID", 0)));
                    comSql.Parameters.Add(new SqlParameter("@MarkField", jsonObj.jsonObj.getString(dicSql, "MarkField", "")));
                    comSql.Parameters.Add(new SqlParameter("@User", jsonObj.jsonObj.getString(dicSql, "User", "")));
                    reader = comSql.ExecuteReader();
                    while (reader.Read())
                    {
                        dicResult = new Dictionary<string, dynamic>();

                        // Copying columns by name makes the JSON follow whatever columns the
                        // procedure returns; a DBNull column value is copied as it is.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            dicResult[reader.GetName(i)] = reader.GetValue(i);
                        }

                        // Each TitleN joins SubN and MaximumMarkN with an HTML line break, for
                        // example Sub1 "Math" and MaximumMark1 "100" give "Math<br/>100". If a
                        // column named TitleN was copied above, it is overwritten here.
                        dicResult["Title1"] = jsonObj.jsonObj.getString(reader, "Sub1", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark1", "");
                        dicResult["Title2"] = jsonObj.jsonObj.getString(reader, "Sub2", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark2", "");
                        dicResult["Title3"] = jsonObj.jsonObj.getString(reader, "Sub3", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark3", "");
                        dicResult["Title4"] = jsonObj.jsonObj.getString(reader, "Sub4", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark4", "");
                        dicResult["Title5"] = jsonObj.jsonObj.getString(reader, "Sub5", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark5", "");
                        dicResult["Title6"] = jsonObj.jsonObj.getString(reader, "Sub6", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark6", "");
                        dicResult["Title7"] = jsonObj.jsonObj.getString(reader, "Sub7", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark7", "");
                        dicResult["Title8"] = jsonObj.jsonObj.getString(reader, "Sub8", "") + "<br/>" + jsonObj.jsonObj.getString(reader, "MaximumMark8", "");

                        lstResult.Add(dicResult);


                    }
                    reader.Close();
                    conSql.Close();
                }
                response.Result = lstResult;
            }
            catch (Exception ex)
            {
                // Every failure, including a bad Arg, ends up here because parsing happens before
                // the try only in the hall endpoint, not in this one.
                Utils.handleException(ex, "3-activity-05509", response);
            }
            finally
            {
                Utils.disposeSQL(conSql, comSql, reader);
            }

            return Utils.json(response);
        }
        #endregion

        /// <summary>
        /// Converts an XML string into the same dictionary form used for Arg. For example,
        /// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt; becomes {"a":{"b":"1"}}. Malformed XML throws
        /// from LoadXml.
        /// </summary>
        private Dictionary<string, dynamic> Xml2Json(string data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);
            // Json.NET maps XML elements to properties and attributes to "@"-prefixed keys;
            // element text becomes string values.
            string jsonText = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc);

            return Utils.parseObject(jsonText);
        }

        #region testReport
        /// <summary>
        /// Builds a contract PDF from a Crystal template for a fixed FatherID, with fixed
        /// placeholder field values. It has no authentication check, unlike the other endpoints.
        /// </summary>
        public Stream testReport()
        {
            // Both paths are resolved relative to the service folder by Utils.getWCFPath. The PDF
            // is written to the same file name on every call.
            string templatePath = Utils.getWCFPath("reports/nos/contract.rpt");
            string pdfPath = Utils.getWCFPath("tmp/reports/contract.pdf");

            string connStr = CONN_MAIN;
            string sqlStr = @"SELECT * FROM vw_ContractStudents WHERE FatherID = @FatherID AND IsNotActive = 0 AND WhichYear <> 2 AND IkafFirst = 0 AND IkafSecond = 0 AND IkafThird = 0";

            string commandType = "query";
            // The @FatherID parameter fills the placeholder in sqlStr; the arguments dictionary
            // carries the text values passed separately to the report.
            Dictionary<string, dynamic> parameters = new Dictionary<string, dynamic>() { { "@FatherID", 5374 } };
            Dictionary<string, dynamic> arguments = new Dictionary<string, dynamic>()
                {
                    { "Code", "5374"},
                    { "Name", "سامر خليل  الحسن"},
                    { "NationalNumber", "9900000000"},
                    { "ForeignIdentificationNumber", ""},
                    { "PassportNo", ""},
                    { "GuardianName", ""},
                    { "GuardianNationalNo", ""},
                    { "City", "عمان"},
                    { "Area", "حي الياسمين"},
                    { "Street", "شارع المثال"},
                    { "Building", "10"},
                    { "Apartment", "5"},
                    { "Mobile", "962790000000"},
                    { "Email", "parent@mail.example"},

                    { "SignDate", DateTime.Now.ToString("dd/MM/yyyy")},
                    { "CurrentSchool", "مدرسة النموذج- الفرع الأول"},
                    { "Schools", "حيث إن الفريق الثاني قد وافق على التحاق أبنائه الطلبة المذكورين أعلاه بمقاعد الدراسة لدى الفريق الأول (مدرسة النموذج) للعام الدراسي 2021/2020؛ من أجل توفير الفرصة التعليمية المميزة لهم، وحيث قام بتسجيلهم و/أو تجديد تسجيلهم حسب الأصول، وحيث إن الفريق الأول قد وافق على تسجيل أبناء الفريق الثاني لديه لتلقي العلم وفق المناهج المقررة حسب البرنامج الذي يختاره الفريق الثاني، وحيث إن الفريقين قد اتفقا على أن العلاقة البناءة الواضحة بين المدرسة وأولياء الأمور تُعتبر من العوامل الأساسية لضمان حصول الطلبة على الخبرات التربوية والتعليمية النوعية."},
                };

            CrystalReport report = new CrystalReport();
            // The same connection string, query, command type, parameters and arguments are all
            // passed to the report generator, which produces the PDF at pdfPath.
            CrystalReport.CrystalResult result = report.generateCrystalReport(templatePath, pdfPath, connStr, sqlStr, commandType, parameters, arguments);

            // Serializes the generator's result object directly, not wrapped in a Response.
            return Utils.json(result);
        }
        #endregion

        #region testSMS
        /// <summary>
        /// Sends one fixed bilingual test message to a fixed number and returns the send result as
        /// JSON true or false. It has no authentication check.
        /// </summary>
        public Stream testSMS()
        {
            // The same {0} appears in both language lines, so "123" is filled in twice.
            string smsText = String.Format("TEST - تم إكمال  خطوات توقيع العقد بنجاح. رقم المتابعة {0}\nSigning of contract steps have been successfully completed. Follow-up number {0}", "123");
            bool result = Utils.sendSMS("SMS_SENDER", "SMS_USERNAME", "SMS_PASSWORD", "962790000000", smsText);

            return Utils.json(result);
        }
        #endregion

        #region sendSMSLoginToParents
        /// <summary>
        /// Sends LMS login details by SMS to active parent users. Each parent can get up to four
        /// messages: English and Arabic, each to the father's and to the mother's mobile.
        /// </summary>
        public Stream sendSMSLoginToParents(string ParentID)
        {
            SqlConnection conSql = null;
            SqlDataReader reader = null;
            SqlCommand comSql = null;
            Dictionary<string, dynamic> dicSql = new Dictionary<string, dynamic>();
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            try
            {
                using (conSql = Utils.getConnection(CONN_MAIN))
                {

                    conSql.Open();

                    comSql = new SqlCommand();
                    // ParentID 0 matches every active user linked to a parent (Users.ParentID >
                    // 0); any other value narrows the query to that one parent.
                    comSql = new SqlCommand(@"select Users.ID, Users.EMail, Users.ParentID, Users.FirstPassword, std_father.FirstName, std_father.firstNameE, std_father.GParentPassword, std_father.FatherMobile, std_father.MotherMobile from Users inner join std_father on Users.ParentID = std_father.ID where Users.ParentID > 0 AND Users.IsActive=1 and (Users.ParentID=@ParentID OR @ParentID=0)", conSql);
                    // A non-numeric ParentID makes int.Parse throw before the query runs, and the
                    // catch below reports it.
                    comSql.Parameters.Add(new SqlParameter("@ParentID", int.Parse(ParentID)));
                    reader = comSql.ExecuteReader();
                    // With no matching rows, the response carries an error with ErrorNumber 0, and
                    // no SMS is sent.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The username sent is Users.ID and the password is
                            // std_father.GParentPassword; both are read from the current row.
                            var smsTextEN = String.Format(@"Dear Parents,
Please find login details for the LMS below:
Link:lms.school-a.example
Username:" + jsonObj.jsonObj.getString(reader, "ID", "") + @"
Password:" + jsonObj.jsonObj.getString(reader, "GParentPassword", ""));
                            var smsTextAR = String.Format(@"الاهالي الأعزاء ،
الرجاء العثور على تفاصيل تسجيل الدخول لبرنامج ادارة التعلم:
 الرابط:lms.school-a.example
اسم المستخدم:" + jsonObj.jsonObj.getString(reader, "ID", "") + @"
كلمة المرور:" + jsonObj.jsonObj.getString(reader, "GParentPassword", ""));

                            // Only all-digit mobiles are used, so numbers containing "+", spaces
                            // or dashes are skipped entirely.
                            Regex digitsOnly = new Regex(@"^[0-9]+$");
                            if (jsonObj.jsonObj.getString(reader, "FatherMobile", "") != "" && digitsOnly.IsMatch(jsonObj.jsonObj.getString(reader, "FatherMobile", "")))
                            {
                                var newPhoneNo1 = jsonObj.jsonObj.getString(reader, "FatherMobile", "");
                                // A local number starting with "07" is rewritten to international
                                // form by replacing the leading 0 with 962, for example 07xxxxxxxx
                                // becomes 9627xxxxxxxx. Other digit strings are sent unchanged.
                                if (newPhoneNo1.Substring(0, 2) == "07")
                                {
                                    newPhoneNo1 = "962" + newPhoneNo1.Substring(1);
                                }
                                // The sender, username and password come from configuration on
                                // each call. The return value of sendSMS_NGT is not checked, so
                                // failed sends do not change the response.
                                Utils.sendSMS_NGT(Utils.getConfiguration("ngt_from").ToString(), Utils.getConfiguration("ngt_username").ToString(),
                                                Utils.getConfiguration("ngt_password").ToString(), newPhoneNo1, smsTextEN);

                                Utils.sendSMS_NGT(Utils.getConfiguration("ngt_from").ToString(), Utils.getConfiguration("ngt_username").ToString(),
                                                Utils.getConfiguration("ngt_password").ToString(), newPhoneNo1, smsTextAR);
                            }
                            // The mother's mobile goes through the same digit check and 07 rewrite
                            // independently, so a family with both numbers valid gets four
                            // messages.
                            if (jsonObj.jsonObj.getString(reader, "MotherMobile", "") != "" && digitsOnly.IsMatch(jsonObj.jsonObj.getString(reader, "MotherMobile", "")))
                            {
                                var newPhoneNo2 = jsonObj.jsonObj.getString(reader, "MotherMobile", "");
                                if (newPhoneNo2.Substring(0, 2) == "07")
                                {
                                    newPhoneNo2 = "962" + newPhoneNo2.Substring(1);
                                }
                                Utils.sendSMS_NGT(Utils.getConfiguration("ngt_from").ToString(), Utils.getConfiguration("ngt_username").ToString(),
                                                Utils.getConfiguration("ngt_password").ToString(), newPhoneNo2, smsTextEN);

                                Utils.sendSMS_NGT(Utils.getConfiguration("ngt_from").ToString(), Utils.getConfiguration("ngt_username").ToString(),
                                                Utils.getConfiguration("ngt_password").ToString(), newPhoneNo2, smsTextAR);
                            }
                        }
                        // Result is true whenever at least one row was read, even if no number was
                        // valid or a send failed.
                        response.Result = true;
                    }
                    else
                    {
                        response.Error = true;
                        response.ErrorNumber = 0;
                        response.Result = "Could not set password";
                    }

                    reader.Close();
                    conSql.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-not-010001", response);
            }
            finally
            {
                Utils.disposeSQL(conSql, comSql, reader);
            }

            return Utils.json(response);
        }
        #endregion

        #region sendSMSParents_RENROTEC
        /// <summary>
        /// Sends one SMS per parent with their LMS email and password, to either the mother's or
        /// the father's mobile, and reports how many sends succeeded and how many failed.
        /// </summary>
        public Stream sendSMSParents_RENROTEC(string ParentID, string UseMotherMobile)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            int success = 0;
            int fail = 0;

            SqlConnection conSql = null;
            SqlDataReader reader = null;
            SqlCommand comSql = null;
            Dictionary<string, dynamic> dicSql = new Dictionary<string, dynamic>();

            try
            {
                using (conSql = Utils.getConnection(CONN_MAIN))
                {
                    conSql.Open();
                    // A parent qualifies when either mobile is non-empty. The number actually used
                    // is chosen later, so it may still be empty.
                    comSql = new SqlCommand(@"SELECT f.Name FatherName, f.FatherMobile, f.MotherMobile, f.GParentEmail FatherEmail, f.GParentPassword FatherPassword
                                        FROM Std_Father f INNER JOIN Users u ON f.ID = u.ParentID
                                        WHERE (f.FatherMobile <> '' OR f.MotherMobile <> '') AND (f.ID = @ParentID OR @ParentID = 0)
                                        ORDER BY f.ID", conSql);
                    // ParentID is passed as a string and compared with f.ID and 0 in SQL; "0"
                    // selects all qualifying parents.
                    comSql.Parameters.Add(new SqlParameter("@ParentID", ParentID));
                    reader = comSql.ExecuteReader();
                    while (reader.Read())
                    {
                        // The flag is parsed from text again for every row; its value is the same
                        // throughout the loop.
                        var useMotherMobile = Utils.getBool(UseMotherMobile);

                        var FatherName = jsonObj.jsonObj.getString(reader, "FatherName", "");
                        var phoneNumber = useMotherMobile ? jsonObj.jsonObj.getString(reader, "MotherMobile", "") : jsonObj.jsonObj.getString(reader, "FatherMobile", "");
                        var FatherEmail = jsonObj.jsonObj.getString(reader, "FatherEmail", "");
                        var FatherPassword = jsonObj.jsonObj.getString(reader, "FatherPassword", "");
                        
                        Regex digitsOnly = new Regex(@"^[0-9]+$");
                        // Rows whose chosen number is empty or has non-digits are skipped without
                        // counting toward success or fail. As a result, success + fail can be
                        // lower than the number of rows.
                        if (!String.IsNullOrEmpty(phoneNumber) && digitsOnly.IsMatch(phoneNumber))
                        {
                            // Rewrites numbers starting with 07 to international form, the same
                            // way as in sendSMSLoginToParents.
                            if (phoneNumber.Substring(0, 2) == "07")
                            {
                                phoneNumber = "962" + phoneNumber.Substring(1);
                            }

                            var smsLines = new List<string>();

                            smsLines.Add("Link: lms.school-b.example");
                            smsLines.Add("Parent Account");
                            smsLines.Add("User: " + FatherEmail);
                            smsLines.Add("Pass: " + FatherPassword);

                            // Lines are joined with "\n", giving a four-line message: link,
                            // account label, user and password.
                            var smsText = String.Join("\n", smsLines); 

                            var sentSMS = Utils.sendSMS("SMS_SENDER", "SMS_USERNAME", "SMS_PASSWORD", phoneNumber, smsText);

                            // A failed send is counted and logged with the parent email and
                            // number; the loop keeps going with the next parent.
                            if (!sentSMS)
                            {
                                fail++;
                                Utils.writeToErrorLog("Send SMS Error - " + FatherEmail + ", " + phoneNumber);
                            }
                            else
                            {
                                success++;
                            }
                        }
                    }
                    reader.Close();
                    conSql.Close();
                }
                // For example, 10 qualifying rows with 2 invalid numbers and 1 failed send give
                // {"success": 7, "fail": 1}.
                response.Result = new Dictionary<string, dynamic>()
                {
                    {"success", success },
                    {"fail", fail },
                };
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-not-0100033", response);
            }
            finally
            {
                Utils.disposeSQL(conSql, comSql, reader);
            }

            return Utils.json(response);
        }
        #endregion

        #region sendSMSStudents_RENROTEC
        /// <summary>
        /// Sends each student's LMS email and password to a parent mobile. It counts successes and
        /// failures the same way as the parent version.
        /// </summary>
        public Stream sendSMSStudents_RENROTEC(string ParentID, string UseMotherMobile)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            int success = 0;
            int fail = 0;

            SqlConnection conSql = null;
            SqlDataReader reader = null;
            SqlCommand comSql = null;
            Dictionary<string, dynamic> dicSql = new Dictionary<string, dynamic>();

            try
            {
                using (conSql = Utils.getConnection(CONN_MAIN))
                {
                    conSql.Open();
                    // The join to Students yields one row per student, so a parent with three
                    // children gets three separate messages on the same number.
                    comSql = new SqlCommand(@"SELECT s.FirstName + ' ' + s.FamilyName StudentName, f.FatherMobile, f.MotherMobile, s.GStudentEmail StudentEmail, s.GStudentPassword StudentPassword
                                        FROM Std_Father f INNER JOIN Users u ON f.ID = u.ParentID
                                        INNER JOIN Students s ON s.FatherID = f.ID
                                        WHERE (f.FatherMobile <> '' OR f.MotherMobile <> '') AND (f.ID = @ParentID OR @ParentID = 0)
                                        ORDER BY s.ID", conSql);
                    comSql.Parameters.Add(new SqlParameter("@ParentID", ParentID));
                    reader = comSql.ExecuteReader();
                    while (reader.Read())
                    {
                        // UseMotherMobile selects MotherMobile instead of FatherMobile for every
                        // student of that parent.
                        var useMotherMobile = Utils.getBool(UseMotherMobile);

                        var StudentName = jsonObj.jsonObj.getString(reader, "StudentName", "");
                        var phoneNumber = useMotherMobile ? jsonObj.jsonObj.getString(reader, "MotherMobile", "") : jsonObj.jsonObj.getString(reader, "FatherMobile", "");
                        var StudentEmail = jsonObj.jsonObj.getString(reader, "StudentEmail", "");
                        var StudentPassword = jsonObj.jsonObj.getString(reader, "StudentPassword", "");
                       
                        Regex digitsOnly = new Regex(@"^[0-9]+$");
                        if (!String.IsNullOrEmpty(phoneNumber) && digitsOnly.IsMatch(phoneNumber))
                        {
                            if (phoneNumber.Substring(0, 2) == "07")
                            {
                                phoneNumber = "962" + phoneNumber.Substring(1);
                            }

                            var smsLines = new List<string>();

                            // The student's full name comes first, so a parent can tell apart
                            // messages for different children.
                            smsLines.Add(StudentName);
                            smsLines.Add("User: " + StudentEmail);
                            smsLines.Add("Pass: " + StudentPassword);

                            var smsText = String.Join("\n", smsLines);

                            // Only sends to a non-empty, all-digit number, after the 07 rewrite.
                            var sentSMS = Utils.sendSMS("SMS_SENDER", "SMS_USERNAME", "SMS_PASSWORD", phoneNumber, smsText);

                            if (!sentSMS)
                            {
                                fail++;
                                Utils.writeToErrorLog("Send SMS Error - " + StudentEmail + ", " + phoneNumber);
                            }
                            else
                            {
                                success++;
                            }
                        }
                    }
                    reader.Close();
                    conSql.Close();
                }
                // The counts cover only rows that had a usable number.
                response.Result = new Dictionary<string, dynamic>()
                {
                    {"success", success },
                    {"fail", fail },
                };
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-not-0100034", response);
            }
            finally
            {
                Utils.disposeSQL(conSql, comSql, reader);
            }

            return Utils.json(response);
        }
        #endregion

        #region web_favouriteSection
        /// <summary>
        /// Saves SectionID as a favourite for the current user through a stored procedure. The
        /// procedure returns a single code, and a negative code means failure.
        /// </summary>
        public Stream web_favouriteSection(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            try
            {
                Dictionary<string, dynamic> dicJson = Utils.parseObject(Arg);
                SqlCommand comJson = null;
                SqlConnection conJson = Utils.getConnection(CONN_MAIN);

                // This connection is opened and closed explicitly rather than inside a using
                // block.
                comJson = new SqlCommand("Save_FavouriteSection", conJson);
                comJson.CommandType = CommandType.StoredProcedure;
                // SectionID is passed as a string and defaults to "" when missing.
                comJson.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getString(dicJson, "SectionID", "")));

                // The user comes from Utils.getCurrentUser, not from Arg, so a caller cannot save
                // a favourite for another user.
                comJson.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));

                conJson.Open();
                // The first column of the first row must parse as an integer. A null or
                // non-numeric result throws, and the catch reports it.
                int code = Int32.Parse(comJson.ExecuteScalar().ToString());
                conJson.Close();

                // A negative code is returned as ErrorNumber so the caller can tell the failure
                // reasons apart; zero or higher is returned as the result.
                if (code < 0)
                {
                    response.Error = true;
                    response.ErrorNumber = code;
                    response.Result = "Could not save Section";
                }
                else
                {
                    response.Result = code;
                }


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-0050010", response);
            }
            return Utils.json(response);
        }
        #endregion

        #region web_getMenuSections
        /// <summary>
        /// Returns the menu sections under the section whose ID is MainFather, each with a
        /// SubSections list from getSubSections, filtered to the current user's rows in
        /// web_vwMenuSections.
        /// </summary>
        public Stream web_getMenuSections(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            try
            {
                Dictionary<string, dynamic> dicJson = Utils.parseObject(Arg);
                using (SqlConnection conJson = Utils.getConnection(CONN_MAIN))
                {

                    Dictionary<string, dynamic> values = null;
                    List<dynamic> results = new List<dynamic>();
                    SqlCommand comJson = null;
                    Dictionary<object, object> menuItems = new Dictionary<object, object>();

                    conJson.Open();

                    // Each top-level row triggers a getSubSections query on its own connection, so
                    // this reader stays open on this connection without needing multiple active
                    // result sets.
                    using (SqlTransaction tran = conJson.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        // The subquery turns MainFather from an ID into that row's Serial, because
                        // children point to their parent's Serial through Father. If no row
                        // matches, Father = NULL matches nothing and the result is an empty list.
                        string sqlCommand = @"select * from web_vwMenuSections Where Father = (SELECT top 1 Serial From web_vwMenuSections WHERE ID=@MainFather and UserID=@Username) and UserID = @Username";
                        // Unless AllRights is true, only rows whose Rights string starts with "1"
                        // are included.
                        if (!jsonObj.jsonObj.getBool(dicJson, "AllRights", false))
                        {
                            sqlCommand += @" and Rights Like '1%'";
                        }
                        // Top-level sections come in descending MenuOrder, while getSubSections
                        // sorts children in ascending order.
                        sqlCommand += " order by MenuOrder desc ";
                        comJson = new SqlCommand(sqlCommand, conJson, tran);
                        comJson.Parameters.Add(new SqlParameter("@MainFather", jsonObj.jsonObj.getString(dicJson, "MainFather", "")));
                        comJson.Parameters.Add(new SqlParameter("@Username", Utils.getCurrentUser()));
                        SqlDataReader recJson = comJson.ExecuteReader();
                        while (recJson.Read())
                        {
                            values = new Dictionary<string, dynamic>();
                            for (int i = 0; i < recJson.FieldCount; i++)
                            {
                                values[recJson.GetName(i)] = recJson.GetValue(i);                         
                            }
                            // AllRights is passed down so children are filtered by the same Rights
                            // rule as their parent.
                            values["SubSections"] = getSubSections(jsonObj.jsonObj.getString(recJson, "Serial", ""), jsonObj.jsonObj.getBool(dicJson, "AllRights", false));
                            results.Add(values);

                        }
                        recJson.Close();
                        // The transaction only wraps reads; Commit simply ends it before the
                        // results are returned.
                        tran.Commit();
                        response.Result = menuItems;

                        conJson.Close();
                        response.Result = results;
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-0050010", response);
            }

            return Utils.json(response);
        }
        /// <summary>
        /// Lists the current user's sections whose Father equals the given Serial, in ascending
        /// MenuOrder. Each row keeps all its columns. Any exception is swallowed, so the caller
        /// receives the rows read so far, or an empty list.
        /// </summary>
        private List<dynamic> getSubSections(string Father, bool AllRights)
        {

            Dictionary<string, dynamic> values = new Dictionary<string, dynamic>();
            List<dynamic> results = new List<dynamic>();
            try
            {
                using (SqlConnection conJson = Utils.getConnection(CONN_MAIN))
                {
                    conJson.Open();
                    // Rows are limited to the current user, so two users can get different
                    // children under the same parent Serial.
                    string sqlCommand = @"select * from web_vwMenuSections Where Father = @Father and UserID = @Username";
                    // When AllRights is false, only rows whose Rights string starts with "1" are
                    // kept, the same rule web_getMenuSections applies at the top level.
                    if (!AllRights)
                    {
                        sqlCommand += @" and Rights Like '1%'";
                    }
                    sqlCommand += " order by  MenuOrder asc";

                    // This command runs without a transaction, so it does not join the caller's
                    // ReadUncommitted transaction.
                    SqlCommand comJson = new SqlCommand(sqlCommand, conJson);
                    comJson.Parameters.Add(new SqlParameter("@Father", Father));
                    comJson.Parameters.Add(new SqlParameter("@Username", Utils.getCurrentUser()));
                    SqlDataReader recJson = comJson.ExecuteReader();
                    while (recJson.Read())
                    {
                        values = new Dictionary<string, dynamic>();
                        for (int i = 0; i < recJson.FieldCount; i++)
                        {
                            values[recJson.GetName(i)] = recJson.GetValue(i);
                        }
                        results.Add(values);

                    }
                    recJson.Close();
                    conJson.Close();
                }
            }
            catch (Exception)
            {
            }
            // Only one level of children is fetched; SubSections entries carry no further nesting.
            return results;
        }

        #endregion

    }
}
