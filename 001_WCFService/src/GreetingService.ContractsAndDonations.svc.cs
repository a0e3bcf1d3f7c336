/*
 * Implements two service operations on the partial GreetingService class. generateContracts reads
 * a fixed set of parent records that have a signed, active contract. For each parent it attaches
 * their active students and the contract documents for their school, then renders a PDF through
 * generateContractPDF. It emails that PDF with the documents from a background thread, pausing
 * between parents, and returns the parents whose PDF rendered. web_Save_CovidFundDonationForm
 * checks the session, passes the parsed form fields to a stored procedure and, when the procedure
 * returns a positive value, emails a confirmation to the donor. Both build a Response serialized
 * by Utils.json and report failures through Utils.handleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Data.SqlClient;
using WCF.Service.jsonObj;
using System.Data;
using System.IO;
using System.Net.Security;
using System.ServiceModel.Channels;
using WCF.Service;
using System.Xml.Serialization;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        public Stream generateContracts()
        {
            Response r = new Response();
            // Collects every parent read below; parents whose PDF fails are removed later, so what
            // remains here becomes the response.
            List<_parent> parents = new List<_parent>();
            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                // The using block disposes the connection, and disposeSQL in the finally block
                // also receives it, which covers the path where an exception leaves the block
                // early.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    // Returns only rows whose ID is in this fixed list and that have
                    // IsSignedContract = 1 and ContractStatus = 1; the column aliases match the
                    // names read into _parent below.
                    String sSQL = @"SELECT DISTINCT ID, Code, Name, FatherNationalNo NationalNumber, ForeignIdentificationNo ForeignIdentificationNumber, FatherPassportNo PassportNo, GuardianName, GuardianNationalNo, City, Area, Street, BuildingNo Building, ApartNo Apartment, ContactMobileSMS Mobile, GParentEmail Email, ContractSignDate SignDate FROM Std_Father WHERE ID IN (
                                        5678,1130,2213,1542,6418,1627,498,1870,5812,6181,169,1520,1687,699,5943,943,5862,1390,6291,1518,6157,5900,1656,2132,6333,5941,5375,6351,1971,6315,6726,6810,5765,5834,1094,5998,277,988,7015,1008,5550,6896,6834,475,1812,5958,6940,8,449,1410,5606,5674,1277,6997,1885,536,5944,7025,6501,5835,76,6522,398,6091,1653,6362,6610,5688,6297,6686,5377,6379,5754,6330,83,105,6057,6452,6645,1866,5437,6071,5816,5786,6732,6517,1738,5805,1742,2223,6247,5596,1470,1548,5888,753,5685,6060,1076,1957,5374
                                    ) AND IsSignedContract = 1 AND ContractStatus = 1";
                    cmd = new SqlCommand(sSQL, conn);
                    conn.Open();
                    SqlDataReader drSqlParents = cmd.ExecuteReader();
                    while (drSqlParents.Read())
                    {
                        _parent parent = new _parent();
                        parent.ID = jsonObj.jsonObj.getInt(drSqlParents, "ID");
                        parent.Code = jsonObj.jsonObj.getString(drSqlParents, "Code");
                        parent.Name = jsonObj.jsonObj.getString(drSqlParents, "Name");
                        parent.NationalNumber = jsonObj.jsonObj.getString(drSqlParents, "NationalNumber");
                        parent.ForeignIdentificationNumber = jsonObj.jsonObj.getString(drSqlParents, "ForeignIdentificationNumber");
                        parent.PassportNo = jsonObj.jsonObj.getString(drSqlParents, "PassportNo");
                        parent.GuardianName = jsonObj.jsonObj.getString(drSqlParents, "GuardianName");
                        parent.GuardianNationalNo = jsonObj.jsonObj.getString(drSqlParents, "GuardianNationalNo");
                        parent.City = jsonObj.jsonObj.getString(drSqlParents, "City");
                        parent.Area = jsonObj.jsonObj.getString(drSqlParents, "Area");
                        parent.Street = jsonObj.jsonObj.getString(drSqlParents, "Street");
                        parent.Building = jsonObj.jsonObj.getString(drSqlParents, "Building");
                        parent.Apartment = jsonObj.jsonObj.getString(drSqlParents, "Apartment");
                        parent.Mobile = jsonObj.jsonObj.getString(drSqlParents, "Mobile");
                        parent.Email = jsonObj.jsonObj.getString(drSqlParents, "Email");
                        parent.SignDate = Utils.getAppDate(jsonObj.jsonObj.getString(drSqlParents, "SignDate"));
                        // CurrentSchool and Schools start as empty strings and keep those values
                        // when the parent has no matching students.
                        parent.CurrentSchool = "";
                        parent.Schools = "";
                        parent.Students = new List<_student>();
                        // Runs while drSqlParents is still open on the same connection, which
                        // SqlClient permits only when multiple active result sets are enabled; the
                        // document query below does the same. Students are limited to active ones
                        // with WhichYear other than 2 and all three Ikaf flags equal to 0.
                        SqlCommand cmdStudents = new SqlCommand("SELECT DISTINCT StudentName Name, NationalNo, Branch SchoolName, ClassName, SchoolID FROM vwStudents WHERE FatherID = @FatherID AND IsNotActive = 0 AND WhichYear <> 2 AND IkafFirst = 0 AND IkafSecond = 0 AND IkafThird = 0", conn);
                        cmdStudents.Parameters.Add(new SqlParameter("@FatherID", parent.ID));
                        SqlDataReader drStudents = cmdStudents.ExecuteReader();
                        List<String> schools = new List<string>();
                        while (drStudents.Read())
                        {
                            _student std = new _student();
                            std.Name = jsonObj.jsonObj.getString(drStudents, "Name");
                            std.NationalNo = jsonObj.jsonObj.getString(drStudents, "NationalNo");
                            std.SchoolName = jsonObj.jsonObj.getString(drStudents, "SchoolName");
                            std.ClassName = jsonObj.jsonObj.getString(drStudents, "ClassName");
                            std.SchoolID = jsonObj.jsonObj.getInt(drStudents, "SchoolID");
                            // Keeps each distinct school name once, in first-seen order; for
                            // example, students at A, B, A give "A,B" in Schools.
                            if (!schools.Contains(std.SchoolName))
                            {
                                schools.Add(std.SchoolName);
                            }
                            parent.Students.Add(std);
                        }
                        drStudents.Close();
                        Int32 schoolID = 0;
                        // Only the first student's SchoolID picks the current school: 3 or 4
                        // selects the second label, and any other value selects the first. With no
                        // students, schoolID stays 0.
                        if (parent.Students.Count > 0)
                        {
                            schoolID = parent.Students[0].SchoolID;
                            String school = "مدارس النموذج - الفرع الأول";
                            if (schoolID == 3 || schoolID == 4)
                            {
                                school = "مدارس النموذج - الفرع الثاني";
                            }
                            parent.CurrentSchool = school;
                            parent.CurrentSchoolID = schoolID;
                            parent.Schools = String.Join(",", schools);
                        }
                        parent.Documents = new List<_document>();
                        // Documents with SchoolID 0 apply to every school and are combined with
                        // those for the parent's school, ordered by SortOrder; when schoolID is 0,
                        // only the general documents come back.
                        SqlCommand cmdDocs = new SqlCommand("SELECT * FROM SignContractDocuments WHERE (SchoolID = 0 OR SchoolID = @SchoolID) ORDER BY SortOrder", conn);
                        cmdDocs.Parameters.Add(new SqlParameter("@SchoolID", schoolID));
                        SqlDataReader drDocs = cmdDocs.ExecuteReader();
                        while (drDocs.Read())
                        {
                            _document doc = new _document();
                            doc.Path = jsonObj.jsonObj.getString(drDocs, "Path");
                            // Rows with an empty Path are skipped; the rest are mapped through
                            // Utils.getWCFPath before being attached.
                            if (!String.IsNullOrEmpty(doc.Path))
                            {
                                doc.Path = Utils.getWCFPath(doc.Path);
                                parent.Documents.Add(doc);
                            }
                        }
                        drDocs.Close();
                        parents.Add(parent);
                    }
                    drSqlParents.Close();
                    conn.Close();
                }
                // Iterates over a copy so that removing a failed parent from parents does not
                // invalidate the enumeration.
                foreach (_parent parent in parents.ToList())
                {
                    CrystalReport.CrystalResult result = generateContractPDF(parent.toJSON());
                    // A parent whose PDF fails is dropped from the response and gets no email and
                    // no pause. On success, the generated file's path is appended after the school
                    // documents, so it is sent with them.
                    if (result.Error)
                    {
                        parents.Remove(parent);
                        continue;
                    }
                    else
                    {
                        parent.Documents.Add(new _document()
                        {
                            Path = result.Result
                        });
                    }
                    // Each email goes out on its own thread while this loop moves on. The lambda
                    // captures this iteration's parent, since a foreach variable is fresh per
                    // iteration. Exceptions inside the thread are only logged and never reach the
                    // response.
                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                        // The parent's name is HTML-encoded before it is inserted into the
                        // right-to-left body.
                        String body = @"<div style='direction:rtl;text-align:right'>
                                            السيد <b>" + System.Net.WebUtility.HtmlEncode(parent.Name) + @"</b> المحترم،
                                            <br/>
                                            تحية طيبة و بعد
                                            <br/><br/>
                                            مرفق نسخة من العقد و ملحقاته
                                            <br/>
                                            Copy of the contract and its annexes are attached
                                            <br/><br/>
                                            و شكرا
                                            </div>";
                        // The attachments are the document paths in order, ending with the
                        // generated contract PDF.
                        List<Object> docs = new List<Object>();
                        foreach (_document doc in parent.Documents)
                        {
                            docs.Add(doc.Path);
                        }
                        Utils.sendEmail(Utils.getConfiguration("email_from").ToString(), parent.Email, "Contract Agreement", body, docs, true);
                        }
                        catch (Exception threadEx)
                        {
                            Utils.writeToErrorLog(threadEx.Message);
                        }
                    }).Start();
                    // The loop waits 20 seconds after each parent that rendered, so the call lasts
                    // at least 20 seconds times that count; for example, 10 rendered parents hold
                    // the request for over 200 seconds.
                    System.Threading.Thread.Sleep(20000);
                }
                // Only parents whose PDF rendered remain in the list, and emails may still be in
                // flight when the response is returned.
                r.Result = parents;
            }
            catch (Exception ex)
            {
                // handleException records the error under this code, and then Result is
                // overwritten with the exception message.
                Utils.handleException(ex, "ERR001001", r);
                r.Result = ex.Message;
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Saves one donation form through a stored procedure and emails the donor only when the
        /// procedure reports success.
        /// </summary>
        public Stream web_Save_CovidFundDonationForm(string Arg)
        {
            Response r = new Response();

            // The session check runs before Arg is parsed; if it fails, the response carries the
            // session error and no database work is done.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            SqlConnection conn = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                // Every field below is read with a default, so a missing key sends 0, an empty
                // string or false to the procedure instead of failing.
                Dictionary<String, Object> obj = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("web_Save_FundDonationForm", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(obj, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(obj, "Code", "")));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(obj, "FatherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Name", jsonObj.jsonObj.getString(obj, "Name", "")));
                    cmd.Parameters.Add(new SqlParameter("@FirstName", jsonObj.jsonObj.getString(obj, "FirstName", "")));
                    cmd.Parameters.Add(new SqlParameter("@SecondName", jsonObj.jsonObj.getString(obj, "SecondName", "")));
                    cmd.Parameters.Add(new SqlParameter("@ThirdName", jsonObj.jsonObj.getString(obj, "ThirdName", "")));
                    cmd.Parameters.Add(new SqlParameter("@FamilyName", jsonObj.jsonObj.getString(obj, "FamilyName", "")));
                    cmd.Parameters.Add(new SqlParameter("@FirstNameE", jsonObj.jsonObj.getString(obj, "FirstNameE", "")));
                    cmd.Parameters.Add(new SqlParameter("@SecondNameE", jsonObj.jsonObj.getString(obj, "SecondNameE", "")));
                    cmd.Parameters.Add(new SqlParameter("@ThirdNameE", jsonObj.jsonObj.getString(obj, "ThirdNameE", "")));
                    cmd.Parameters.Add(new SqlParameter("@FamilyNameE", jsonObj.jsonObj.getString(obj, "FamilyNameE", "")));
                    cmd.Parameters.Add(new SqlParameter("@Number", jsonObj.jsonObj.getString(obj, "Number", "")));
                    cmd.Parameters.Add(new SqlParameter("@EMail", jsonObj.jsonObj.getString(obj, "EMail", "")));
                    cmd.Parameters.Add(new SqlParameter("@DonationAmount", jsonObj.jsonObj.getFloat(obj, "DonationAmount", 0f)));
                    cmd.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(obj, "Notes", "")));
                    // DonationDate is converted from its string form by Utils.getSQLDate, with an
                    // empty string passed in when the key is absent.
                    cmd.Parameters.Add(new SqlParameter("@DonationDate", Utils.getSQLDate(jsonObj.jsonObj.getString(obj, "DonationDate", ""))));
                    cmd.Parameters.Add(new SqlParameter("@ConfirmedDonation", jsonObj.jsonObj.getBool(obj, "ConfirmedDonation", false)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", jsonObj.jsonObj.getString(obj, "CurrentUser", "")));
                    // CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    cmd.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getBool(obj, "AllowDuplicateName", false)));
                    conn.Open();
                    // The first column of the procedure's first row is turned into text and parsed
                    // as an int; a null scalar or non-numeric text throws and ends up in the catch
                    // below.
                    int dbResult = int.Parse(cmd.ExecuteScalar().ToString());
                    // Any value below 1, such as 0 or -2, marks the response as failed and is
                    // returned as both ErrorNumber and Result; the donor gets no email.
                    if (dbResult < 1)
                    {
                        r.Error = true;
                        r.ErrorNumber = dbResult;
                        r.Result = dbResult;
                    }
                    else
                    {
                        // On a positive result the confirmation goes from the account named by the
                        // covid_email settings to the EMail field, with the HTML-encoded Name
                        // inserted; the Response fields are left unchanged in this case.
                        String body = @"<div style='text-align:right;direction:rtl'>";
                        body += @"<p>السيد " + System.Net.WebUtility.HtmlEncode(jsonObj.jsonObj.getString(obj, "Name", "")) + @" المحترم,</p>";
                        body += @"<p>نشكركم على مبادرتكم و رغبتكم بالتبرع لدعم الصندوق و زيادة المبلغ المرصود له من منطلق التكافل مع افراد مجتمعنا المدرسي. ستقوم الدائرة المالية بالتواصل معكم للمتابعة</p>";
                        body += @"</div>";
                        Utils.sendEmailWithAccount(Utils.getConfiguration("covid_email_username").ToString(), Utils.getConfiguration("covid_email_password").ToString(),
                            jsonObj.jsonObj.getString(obj, "EMail", ""), "Covid19 Fund Donation", body, null, true);
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors, including a failed email send, are recorded through handleException
                // under this code; unlike generateContracts, Result is not overwritten with the
                // message.
                Utils.handleException(ex, "3-sisdef-50001", r);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, dr);
            }
            return Utils.json(r);
        }

    }//end class
}
