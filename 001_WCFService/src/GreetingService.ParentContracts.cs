/*
 * Handles the parent's steps in a contract-signing flow: saving the parent profile, recording
 * which contract documents were viewed, and accepting or rejecting the contract. Each public
 * method parses its JSON argument string into a dictionary with Utils.parseObject, passes the
 * fields as stored procedure parameters, treats a negative scalar result as a failure code, and
 * returns a Response serialized by Utils.json. A successful profile save then stores a new 6-digit
 * code on the parent row and texts it. Accepting or rejecting looks up the school's SMS account,
 * texts a follow-up number, and emails either a generated contract PDF to the parent or a
 * rejection notice. SMS and email go out on new threads started after the database work, so the
 * response is built without waiting for them.
 */
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Threading;
using Google.Apis.Auth;
using WCF.Service.jsonObj;
using System.Resources;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Saves the parent profile from the JSON in Args and returns the reloaded profile, or an
        /// error Response when the save procedure returns a negative number. The same command runs
        /// twice: first as a plain save, then again on a second connection with the contract-steps
        /// flag added.
        /// </summary>
        public Stream web_updateParentProfile(string Args)
        {
            Response rs = new Response();
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            SqlCommand cmd = null;

            try
            {
                // Every field below is read from this dictionary with a default, so a missing key
                // becomes 0 for ID and an empty string for the text fields, not an error.
                Dictionary<string, object> arg = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // A second connection from the same connection string; the command is moved
                    // onto it for the second run, after the first connection has been closed.
                    using (SqlConnection secondConn = Utils.getConnection(CONN_MAIN))
                    {
                        cmd = new SqlCommand("web_Contract_Save_ParentProfile", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // ID selects the parent row the procedure updates; with a missing ID the
                        // procedure receives 0.
                        cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arg, "ID", 0)));
                        cmd.Parameters.Add(new SqlParameter("@ForeignIdentificationNo", jsonObj.jsonObj.getString(arg, "ForeignIdentificationNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@FatherPassportNo", jsonObj.jsonObj.getString(arg, "FatherPassportNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@City", jsonObj.jsonObj.getString(arg, "City", "")));
                        cmd.Parameters.Add(new SqlParameter("@Area", jsonObj.jsonObj.getString(arg, "Area", "")));
                        cmd.Parameters.Add(new SqlParameter("@Street", jsonObj.jsonObj.getString(arg, "Street", "")));
                        cmd.Parameters.Add(new SqlParameter("@BuildingNo", jsonObj.jsonObj.getString(arg, "BuildingNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@ApartNo", jsonObj.jsonObj.getString(arg, "ApartNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@Address", jsonObj.jsonObj.getString(arg, "Address", "")));
                        cmd.Parameters.Add(new SqlParameter("@POBox", jsonObj.jsonObj.getString(arg, "POBox", "")));
                        cmd.Parameters.Add(new SqlParameter("@PostalCode", jsonObj.jsonObj.getString(arg, "PostalCode", "")));
                        cmd.Parameters.Add(new SqlParameter("@FatherMobile", jsonObj.jsonObj.getString(arg, "FatherMobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@MotherMobile", jsonObj.jsonObj.getString(arg, "MotherMobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@Email", jsonObj.jsonObj.getString(arg, "Email", "")));
                        cmd.Parameters.Add(new SqlParameter("@MotherEmail", jsonObj.jsonObj.getString(arg, "MotherEmail", "")));
                        cmd.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(arg, "Tel", "")));
                        cmd.Parameters.Add(new SqlParameter("@EmergencyTel", jsonObj.jsonObj.getString(arg, "EmergencyTel", "")));
                        cmd.Parameters.Add(new SqlParameter("@FatherCompanyName", jsonObj.jsonObj.getString(arg, "FatherCompanyName", "")));
                        cmd.Parameters.Add(new SqlParameter("@Job", jsonObj.jsonObj.getString(arg, "Job", "")));
                        cmd.Parameters.Add(new SqlParameter("@FatherWTel", jsonObj.jsonObj.getString(arg, "FatherWTel", "")));
                        cmd.Parameters.Add(new SqlParameter("@GuardianName", jsonObj.jsonObj.getString(arg, "GuardianName", "")));
                        cmd.Parameters.Add(new SqlParameter("@GuardianRelation", jsonObj.jsonObj.getString(arg, "GuardianRelation", "")));
                        cmd.Parameters.Add(new SqlParameter("@GuardianMobile", jsonObj.jsonObj.getString(arg, "GuardianMobile", "")));
                        cmd.Parameters.Add(new SqlParameter("@GuardianEmail", jsonObj.jsonObj.getString(arg, "GuardianEmail", "")));
                        cmd.Parameters.Add(new SqlParameter("@GuardianNationalNo", jsonObj.jsonObj.getString(arg, "GuardianNationalNo", "")));
                        cmd.Parameters.Add(new SqlParameter("@ContactMobileSMS", jsonObj.jsonObj.getString(arg, "ContactMobileSMS", "")));
                        cmd.Parameters.Add(new SqlParameter("@Latitude", jsonObj.jsonObj.getString(arg, "Latitude", "")));
                        cmd.Parameters.Add(new SqlParameter("@Longitude", jsonObj.jsonObj.getString(arg, "Longitude", "")));

                        // Audit columns: the caller's identity comes from Utils.getCurrentUser,
                        // and the computer name is always sent empty.
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                        conn.Open();
                        // The procedure's first result column is parsed as an int. A null or
                        // non-numeric scalar throws here, and the catch block turns that into an
                        // error Response.
                        int result = int.Parse(cmd.ExecuteScalar().ToString());
                        conn.Close();

                        // Negative values are error codes from the procedure; they are copied into
                        // ErrorNumber so the client can tell the failures apart.
                        if (result < 0)
                        {
                            rs.Error = true;
                            rs.ErrorNumber = result;
                            rs.Result = "Could not update current profile";
                        }
                        else
                        {
                            // Reuses the command with all its parameters, so the second run
                            // repeats the same save and differs only by the extra flag added
                            // below.
                            cmd.Connection = secondConn;
                            // Added only after the first run succeeded, so the first call never
                            // gets this parameter and sees the procedure's default.
                            cmd.Parameters.Add(new SqlParameter("@UpdateContractSteps", true));
                            secondConn.Open();
                            result = int.Parse(cmd.ExecuteScalar().ToString());
                            secondConn.Close();

                            if (result < 0)
                            {
                                rs.Error = true;
                                rs.ErrorNumber = result;
                                rs.Result = "Could not update profile";
                            }
                            else
                            {
                                // The reloaded profile replaces the numeric result. The ID is read
                                // here as a string with "0" as its default, because
                                // getParentProfile takes a string.
                                rs.Result = getParentProfile(jsonObj.jsonObj.getString(arg, "ID", "0"), "");
                                // ** verification code -- {start}
                                generateAndSendParentVerificationCode(jsonObj.jsonObj.getInt(arg, "ID", 0), jsonObj.jsonObj.getString(arg, "ContactMobileSMS", ""), jsonObj.jsonObj.getInt(arg, "CurrentSchool", 0));
                                // ** verification code -- {end}
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a parse failure or a SQL error, is handed to
                // handleException with this method's error tag and filled into rs, so the caller
                // still gets JSON back.
                Utils.handleException(ex, "1-con-001002", rs);
            }
            finally
            {
                // Runs after both using blocks, so it also covers the case where an exception is
                // thrown before conn is assigned and conn is still null.
                Utils.disposeSQL(conn, cmd, sdr);
            }

            // Both the success path and the error path return through this one serializer.
            return Utils.json(rs);
        }

        /// <summary>
        /// Stores a fresh 6-digit code on the parent row, clears the verified flag and texts the
        /// code to mobileNumber using the school's SMS account. It never throws: every exception is
        /// written to the error log.
        /// </summary>
        private void generateAndSendParentVerificationCode(int parentID, string mobileNumber, int schoolID)
        {
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            SqlCommand cmd = null;
            SqlConnection conn2 = null;
            SqlCommand cmd2 = null;
            SqlDataReader sdr2 = null;
            try
            {
                // generate random code
                string code = Utils.getRandomNumber(6);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    using (conn2 = Utils.getConnection(CONN_MAIN))
                    {
                        // Sets the code and resets DidVerifyMobile to 0, so the parent has to
                        // verify again even if they had done so before.
                        cmd = new SqlCommand("UPDATE Std_Father SET MobileVerificationCode = @Code, DidVerifyMobile = 0 WHERE ID = @ID", conn);
                        cmd.Parameters.Add(new SqlParameter("@Code", code));
                        cmd.Parameters.Add(new SqlParameter("@ID", parentID));

                        conn.Open();
                        int result = cmd.ExecuteNonQuery();
                        conn.Close();

                        // No row matched the parent ID, so nothing is sent. The using blocks and
                        // the finally block still dispose the connections.
                        if (result < 1) return;

                        // The same UPDATE runs again on the second connection; conn2 stays open
                        // after it, because the account lookup below also uses it.
                        cmd.Connection = conn2;

                        conn2.Open();
                        result = cmd.ExecuteNonQuery();

                        // The SMS is sent only when this second run also matched at least one row.
                        if (result != 0)
                        {
                            string smsAccountName = "";
                            string smsAccountKey = "";
                            string smsAccountSecret = "";
                            // Reads the school's SMS account name, key and secret for the schoolID
                            // taken from the request's CurrentSchool.
                            cmd2 = new SqlCommand("SELECT JorMallAccountName, JorMallAccountKey, JorMallAccountSecret FROM Schools WHERE ID = @SchoolID", conn2);
                            cmd2.Parameters.Add(new SqlParameter("@SchoolID", schoolID));
                            sdr2 = cmd2.ExecuteReader();

                            // If several rows come back, the last one wins. If none come back, the
                            // three values keep their empty-string defaults and the send below
                            // still runs.
                            while (sdr2.Read())
                            {
                                smsAccountName = jsonObj.jsonObj.getString(sdr2, "JorMallAccountName", "");
                                smsAccountKey = jsonObj.jsonObj.getString(sdr2, "JorMallAccountKey", "");
                                smsAccountSecret = jsonObj.jsonObj.getString(sdr2, "JorMallAccountSecret", "");
                            }

                            sdr2.Close();

                            // The text holds only the code, for example "Your verification code is
                            // 123456" when the generated code is 123456.
                            string smsBody = string.Format("Your verification code is {0}", code);
                            // Sending runs on its own thread. The captured locals are not changed
                            // after this point, so the thread sees the values read above, and send
                            // failures do not reach this method's catch.
                            new Thread(() => {
                                Utils.sendSMS(smsAccountName, smsAccountKey, smsAccountSecret, mobileNumber, smsBody);
                            }).Start();
                        }

                        conn2.Close();
                    }

                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace and the parent ID are not included.
                Utils.writeToErrorLog("GenerateAndSendParentVerificationCode Exception: " + ex.Message);
            }
            finally
            {
                // The second connection's objects are disposed first, then the first connection's,
                // in reverse order of creation.
                Utils.disposeSQL(conn2, cmd2, sdr2);
                Utils.disposeSQL(conn, cmd, sdr);
            }

        }


        /// <summary>
        /// Records a document view for contract ID: which document index was viewed and whether it
        /// is the final document. On success the procedure's non-negative result is returned as is.
        /// </summary>
        public Stream web_updateParentViewDocuments(string Args)
        {
            Response rs = new Response();
            SqlConnection conn = null;
            SqlDataReader sdr = null;
            SqlCommand cmd = null;

            try
            {
                Dictionary<string, object> arg = Utils.parseObject(Args);

                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Contract_Save_ViewDocuments", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arg, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@DocumentIndex", jsonObj.jsonObj.getInt(arg, "DocumentIndex", 0)));
                    // A missing IsFinalDocument flag is sent as false, and a missing DocumentIndex
                    // as 0.
                    cmd.Parameters.Add(new SqlParameter("@IsFinalDocument", jsonObj.jsonObj.getBool(arg, "IsFinalDocument", false)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // Same rule as the profile save: the first result column must parse as an int,
                    // and a value below zero means failure.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    if (result < 0)
                    {
                        rs.Error = true;
                        rs.ErrorNumber = result;
                        rs.Result = "Could not update contract status";
                    } else
                    {
                        // The raw number is returned to the client; what it means is decided by
                        // the procedure.
                        rs.Result = result;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-con-001003", rs);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, sdr);
            }

            return Utils.json(rs);
        }

        /// <summary>
        /// Saves the parent's accept or reject decision with the contract-steps flag set, then, on
        /// success, texts a follow-up number and sends one of two emails depending on Accept. The
        /// PDF is built on this request thread before the email thread starts.
        /// </summary>
        public Stream web_updateParentAcceptContract(string Args)
        {
            Response rs = new Response();

            try
            {
                Dictionary<string, object> arg = Utils.parseObject(Args);

                using (SqlConnection conn = Utils.getConnection(CONN_MAIN))
                {
                    SqlCommand cmd = new SqlCommand("web_Contract_Save_AcceptContract", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(arg, "ID", 0)));
                    // Accept selects the branch below: true leads to the PDF and the email to the
                    // parent, false to a rejection email.
                    cmd.Parameters.Add(new SqlParameter("@Accept", jsonObj.jsonObj.getBool(arg, "Accept", false)));
                    cmd.Parameters.Add(new SqlParameter("@ContractStatus", jsonObj.jsonObj.getInt(arg, "ContractStatus", 0)));
                    // Always true here, unlike the profile save, where it is only sent on the
                    // second run.
                    cmd.Parameters.Add(new SqlParameter("@UpdateContractSteps", true));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // A non-numeric or null scalar throws here and is reported through
                    // handleException as error tag 1-con-001004.
                    int result = int.Parse(cmd.ExecuteScalar().ToString());
                    if (result < 0)
                    {
                        rs.Error = true;
                        rs.ErrorNumber = result;
                        rs.Result = "Could not update contract status";
                    } else {
                        // The non-negative result doubles as the follow-up number used in the SMS
                        // and email texts.
                        rs.Result = result;

                        string smsAccountName = "";
                        string smsAccountKey = "";
                        string smsAccountSecret = "";
                        // The lookup reuses the connection that is still open; the school comes
                        // from the request's CurrentSchool, with 0 if it is missing.
                        SqlCommand cmd2 = new SqlCommand("SELECT JorMallAccountName, JorMallAccountKey, JorMallAccountSecret FROM Schools WHERE ID = @SchoolID", conn);
                        cmd2.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(arg, "CurrentSchool", 0)));
                        SqlDataReader sdr2 = cmd2.ExecuteReader();

                        // As in the verification sender, the last matching row wins, and no row
                        // leaves all three values empty.
                        while (sdr2.Read())
                        {
                            smsAccountName = jsonObj.jsonObj.getString(sdr2, "JorMallAccountName", "");
                            smsAccountKey = jsonObj.jsonObj.getString(sdr2, "JorMallAccountKey", "");
                            smsAccountSecret = jsonObj.jsonObj.getString(sdr2, "JorMallAccountSecret", "");
                        }

                        sdr2.Close();

                        // An Arabic line followed by an English line with the same number in both
                        // places; {0} appears twice, so a result of 57 gives "Follow-up number 57"
                        // in each language.
                        string smsBody = string.Format("تم إكمال  خطوات توقيع العقد بنجاح. رقم المتابعة {0}\nSigning of contract steps have been successfully completed. Follow-up number {0}",result);
                        // The same text with an HTML line break instead of a newline, for use
                        // inside the HTML email body.
                        string smsBodyEmail = string.Format("تم إكمال  خطوات توقيع العقد بنجاح. رقم المتابعة {0}<br/>Signing of contract steps have been successfully completed. Follow-up number {0}", result);
                        // The recipient is read from the request's ContactMobileSMS inside the
                        // thread, from the captured arg dictionary.
                        new Thread(() => {
                            Utils.sendSMS(smsAccountName, smsAccountKey, smsAccountSecret, jsonObj.jsonObj.getString(arg, "ContactMobileSMS", ""), smsBody);
                        }).Start();

                        if (jsonObj.jsonObj.getBool(arg, "Accept", false))
                        {
                            // Holds the file attachments for the parent email; it stays empty when
                            // the PDF could not be built.
                            List<object> documentPaths = new List<object>();
                            // generate pdf document
                            try
                            {
                                // The Profile field is a JSON string inside the JSON arguments, so
                                // it is parsed a second time; a missing Profile becomes "{}", an
                                // empty profile.
                                CrystalReport.CrystalResult generateReport = generateContractPDF(Utils.parseObject(jsonObj.jsonObj.getString(arg, "Profile", "{}")));
                                if (!generateReport.Error)
                                {
                                    documentPaths.Add(generateReport.Result);
                                }
                                else
                                {
                                    // When the report reports an error, Result carries the error
                                    // text, not a file path, so it is logged together with the raw
                                    // profile.
                                    Utils.writeToErrorLog("Contract Generation Error (" + generateReport.Result + "), Profile: " + jsonObj.jsonObj.getString(arg, "Profile", ""));
                                }
                            } catch (Exception generateError)
                            {
                                // This catch also handles the ArgumentException thrown for a
                                // contract code that contains file name characters that are not
                                // allowed, so acceptance still goes on without an attachment.
                                Utils.writeToErrorLog("Contract Generation Error (" + generateError.Message + "), Profile: " + jsonObj.jsonObj.getString(arg, "Profile", ""));
                            }

                            // The email thread catches its own exceptions and logs them, because
                            // an exception there would not reach the request's catch block.
                            new Thread(() => {
                                try
                                {
                                // A right-to-left HTML body. {0} is the HTML-encoded Name and {1}
                                // is the HTML version of the follow-up text.
                                string emailBody = string.Format(@"<div style='direction:rtl;text-align:right'>
                                    السيد <b>{0}</b> المحترم،
                                    <br/>
                                    تحية طيبة و بعد
                                    <br/><br/>
                                    {1}
                                    <br/>
                                    مرفق نسخة من العقد الموقع
                                    <br/>
                                    Copy of the signed contract is attached
                                    <br/><br/>
                                    و شكرا
                                    </div>",
                                    System.Net.WebUtility.HtmlEncode(jsonObj.jsonObj.getString(arg, "Name", "")), smsBodyEmail);
                                // Sent from the configured email_from address to the parent's
                                // Email, with the PDF path list (possibly empty) as attachments;
                                // the last argument is true for this HTML body.
                                Utils.sendEmail(Utils.getConfiguration("email_from").ToString(), jsonObj.jsonObj.getString(arg, "Email", ""), "Contract Agreement", emailBody, documentPaths, true);
                                }
                                catch (Exception threadEx)
                                {
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                            }).Start();
                        } else
                        {
                            // In the reject branch no PDF is built; a notice goes to the
                            // registration office instead.
                            new Thread(() => {
                                try
                                {
                                string reason = "";
                                // Statuses 2 and 3 each pick a fixed Arabic reason. Any other
                                // status leaves the reason empty, so the list item in the email is
                                // blank.
                                switch (jsonObj.jsonObj.getInt(arg, "ContractStatus", 0))
                                {
                                    case 2:
                                        reason = "تغيير برنامج أحد الأبناء";
                                        break;

                                    case 3:
                                        reason = "انسحاب أحد الأبناء";
                                        break;
                                }

                                // The reason is joined into the format string directly, and only
                                // {0}, the Name, is filled in by string.Format.
                                string emailBody = string.Format(@"<div style='direction:rtl;text-align:right'>
                                    الى مكتب التسجيل،
                                    <br/><br/>
                                    قام السيد <b>{0}</b> برفض توقيع العقد للأسباب التالية: <br/><ul>
                                        <li>" + reason + @"</li>
                                    </ul>
                                    <br/>
                                    و شكرا
                                    </div>",
                                    jsonObj.jsonObj.getString(arg, "Name", ""));
                                // Both sender and recipient are the configured email_from address,
                                // and no attachments are passed.
                                Utils.sendEmail(Utils.getConfiguration("email_from").ToString(), Utils.getConfiguration("email_from").ToString(), "Contract Rejection", emailBody, null, true);
                                }
                                catch (Exception threadEx)
                                {
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                            }).Start();
                        }
                    }

                    // Reached only when no exception was thrown; on an error the using block still
                    // disposes the connection.
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors raised after the decision was saved, for example in the school lookup,
                // still turn the whole response into an error even though the status is already
                // stored.
                Utils.handleException(ex, "1-con-001004", rs);
            }

            return Utils.json(rs);
        }

        /// <summary>
        /// Builds the signed-contract PDF from a profile dictionary: it chooses a report template,
        /// checks the contract code for use in a file name, and passes the query, its parameters
        /// and the report fields to CrystalReport. The caller reads Error and Result on the
        /// returned object.
        /// </summary>
        private CrystalReport.CrystalResult generateContractPDF(Dictionary<string, object> profile)
        {
            // The default template. A CurrentSchoolID of 2 switches to the second template below;
            // any other value, including a missing ID read as 0, keeps this one.
            string rptFile = Utils.getWCFPath("reports/" + "mitetor" + "/contract.rpt");
            if (jsonObj.jsonObj.getInt(profile, "CurrentSchoolID", 0) == 2)
            {
                rptFile = Utils.getWCFPath("reports/" + "mitetor" + "/contract_ashrafiyeh.rpt");
            }

            string contractCode = jsonObj.jsonObj.getString(profile, "Code", "");
            // The code becomes part of the output file name, so any character from
            // GetInvalidFileNameChars makes the method throw; for example the code "12/7" is
            // rejected because of the slash.
            if (contractCode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Invalid contract code: " + contractCode);
            }

            // For example, the code C-100 gives "tmp/reports/العقد - C-100.pdf" under the service
            // path. Contracts with the same code write to the same file.
            string outputFile = Utils.getWCFPath("tmp/reports/العقد - " + contractCode + ".pdf");

            // file sources
            string CONN_MAIN = GreetingService.CONN_MAIN;

            // Lists the father's students who are active, have WhichYear not equal to 2, and have
            // all three Ikaf flags at 0; @FatherID is bound from the dictionary below.
            string contractStudents = "SELECT * FROM vw_ContractStudents WHERE FatherID = @FatherID AND IsNotActive = 0 AND WhichYear <> 2 AND IkafFirst = 0 AND IkafSecond = 0 AND IkafThird = 0";

            string dataSourceType = "query";
            // The profile's ID is used as the father ID, with 0 when it is missing.
            Dictionary<string, object> dataSourceParams = new Dictionary<string, object>() {
                        { "@FatherID", jsonObj.jsonObj.getInt(profile, "ID", 0) }
                    };

            // The contract paragraph with the profile's Schools value put in place of {0}, inside
            // the parentheses.
            string schoolsString = string.Format(@"حيث إن الفريق الثاني بالصفة أعلاه قد وافق على التحاق أبنائه الطلبة المذكورين أعلاه بمقاعد الدراسة لدى الفريق الأول ({0}) للعام الدراسي 2024/2023؛ من أجل توفير الفرصة التعليمية المميزة لهم، وحيث قام بتسجيلهم و/أو تجديد تسجيلهم حسب الأصول، وحيث إن الفريق الأول قد وافق على تسجيل أبناء الفريق الثاني لديه لتلقي العلم وفق المناهج المقررة حسب البرنامج الذي يختارة الفريق الثاني، وحيث إن الفريقين قد اتفقا على أن العلاقة البناءة الواضحة بين المدرسة وأولياء الأمور تُعتبر من العوامل الأساسية لضمان حصول الطلبة على الخبرات التربوية والتعليمية النوعية.", jsonObj.jsonObj.getString(profile, "Schools", ""));
            if (jsonObj.jsonObj.getInt(profile, "CurrentSchoolID", 0) == 2)
            {
                schoolsString = string.Format(@"حيث إن الفريق الثاني بالصفة أعلاه قد وافق على التحاق أبنائه الطلبة المذكورين أعلاه بمقاعد الدراسة لدى الفريق الأول ({0}) للعام الدراسي 2024/2023؛ من أجل توفير الفرصة التعليمية المميزة لهم، وحيث قام بتسجيلهم و/أو تجديد تسجيلهم حسب الأصول، وحيث إن الفريق الأول قد وافق على تسجيل أبناء الفريق الثاني لديه لتلقي العلم وفق المناهج المقررة حسب البرنامج الذي يختارة الفريق الثاني، وحيث إن الفريقين قد اتفقا على أن العلاقة البناءة الواضحة بين المدرسة وأولياء الأمور تُعتبر من العوامل الأساسية لضمان حصول الطلبة على الخبرات التربوية والتعليمية النوعية.", jsonObj.jsonObj.getString(profile, "Schools", ""));
            }

            // Report fields come straight from the profile, with empty strings for missing keys.
            // Code is read again here, and the already formatted Schools paragraph is added to
            // them.
            Dictionary<string, object> parameters = new Dictionary<string, object>() {
                        { "Code", jsonObj.jsonObj.getString(profile, "Code", "") },
                        { "Name", jsonObj.jsonObj.getString(profile, "Name", "") },
                        { "NationalNumber", jsonObj.jsonObj.getString(profile, "NationalNumber", "") },
                        { "ForeignIdentificationNumber", jsonObj.jsonObj.getString(profile, "ForeignIdentificationNumber", "") },
                        { "PassportNo", jsonObj.jsonObj.getString(profile, "PassportNo", "") },
                        { "GuardianName", jsonObj.jsonObj.getString(profile, "GuardianName", "") },
                        { "GuardianNationalNo", jsonObj.jsonObj.getString(profile, "GuardianNationalNo", "") },
                        { "City", jsonObj.jsonObj.getString(profile, "City", "") },
                        { "Area", jsonObj.jsonObj.getString(profile, "Area", "") },
                        { "Street", jsonObj.jsonObj.getString(profile, "Street", "") },
                        { "Building", jsonObj.jsonObj.getString(profile, "Building", "") },
                        { "Apartment", jsonObj.jsonObj.getString(profile, "Apartment", "") },
                        { "Mobile", jsonObj.jsonObj.getString(profile, "Mobile", "") },
                        { "Email", jsonObj.jsonObj.getString(profile, "Email", "") },
                        { "SignDate", jsonObj.jsonObj.getString(profile, "SignDate", "") },
                        { "CurrentSchool", jsonObj.jsonObj.getString(profile, "CurrentSchool", "") },
                        { "Schools", schoolsString }
                    };

            // A new CrystalReport instance is made per call and given the template, output path,
            // connection string, student query with its parameters, and the report fields.
            CrystalReport.CrystalResult result = new CrystalReport().generateCrystalReport(rptFile, outputFile, CONN_MAIN, contractStudents, dataSourceType, dataSourceParams, parameters);
            return result;
        }
    }
}
