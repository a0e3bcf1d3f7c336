/*
 * Accepts a Covid fund application posted as multipart form data. A JSON "params" field carries
 * the form values, and up to eight named file parts carry supporting documents for the father and
 * the mother. Once the caller passes authentication, each uploaded document is written under a
 * folder of Uploads/CovidDocuments with a name built by getCovidDocumentFileName. The resulting
 * relative path, or a path already supplied in the JSON, is sent with every other field to the
 * web_Save_FundApplicationForm stored procedure. A returned id of 1 or more starts a bilingual
 * acknowledgement email on a background thread, and any value below 1 is reported as an error in
 * the JSON response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using WCF.Service.jsonObj;
using static WCF.Service.Utils;
using RestSharp;
using System.Web;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// The serialized Response is returned on every path: session failure, procedure error
        /// code, caught exception or success. All input is read from HttpContext.Current, so the
        /// method only does its work while that context is set for the request. If the context is
        /// null, the first access inside the try throws, and the failure is reported through
        /// handleException.
        /// </summary>
        public Stream web_Save_CovidFundApplicationForm()
        {
            // A single Response object is filled by whichever branch runs (the procedure result,
            // handleException or handleSessionError) and is serialized once at the end.
            Response r = new Response();
            // Authentication gates all the work. When it fails, no file is written and the
            // database is not touched; only handleSessionError fills r.
            if (authentication.AuthenticateUser(""))
            {
                // These are declared outside the try so the finally block can pass them to
                // disposeSQL whether or not the using block was reached. The reader is never
                // assigned in this method.
                SqlConnection conn = null;
                SqlDataReader reader = null;
                SqlCommand cmd = null;
                try
                {
                    // Files and form fields come from the raw HTTP request rather than from
                    // operation parameters. The client must therefore post multipart data whose
                    // file parts use exactly the key names checked below.
                    HttpFileCollection attachments = HttpContext.Current.Request.Files;
                    // The "params" form field holds the application as a JSON object. When that
                    // field is absent, the text "{}" is parsed instead, and every lookup below
                    // supplies its own default for keys that are not present.
                    Dictionary<String, object> Args = Utils.parseObject(jsonObj.jsonObj.getString(HttpContext.Current.Request.Form, "params", "{}"));

                    // Each of the eight document variables ends up holding one of three things:
                    // the site-relative URL of a file saved in this request, the value the client
                    // sent in the JSON under the same key, or an empty string. Whichever it is,
                    // that value is bound to the matching procedure parameter.
                    string FatherLoansAttachment = "";
                    string MotherLoansAttachment = "";
                    string FatherSocialSecurityDocument = "";
                    string MotherSocialSecurityDocument = "";
                    string FatherWorkLicenseDocument = "";
                    string MotherWorkLicenseDocument = "";
                    string FatherLandDocument = "";
                    string MotherLandDocument = "";

                    // This holds only the absolute path of the most recent save. Each upload block
                    // overwrites it, and nothing reads it after the SaveAs call.
                    string savePath = "";


                    // Save Father's Loans Attachment File
                    if (attachments.Count > 0 && attachments["FatherLoansAttachment"] != null)
                    {
                        // This pattern repeats for all eight documents. The name is built from an
                        // F or M prefix plus the application Code and the uploaded file's
                        // extension, the file is saved into the folder for its document type, and
                        // the site-relative path is recorded. The stored name depends only on
                        // prefix, Code and extension, so two requests with the same Code and
                        // extension resolve to the same path.
                        var file = attachments["FatherLoansAttachment"];
                        try
                        {
                            // Worked example: prefix "F", Code "A12" and an uploaded
                            // "loan.scan.pdf" give "FA12.pdf". With an empty Code the name is just
                            // "F.pdf". A file name with no dot, or one the helper rejects, throws,
                            // and the catch below absorbs it.
                            var fileName = getCovidDocumentFileName("F", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            // getWCFPath supplies the directory on disk for this folder. The URL
                            // prefix assigned after SaveAs must name the same folder, or the
                            // stored path will not point at the saved file.
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/LoansAttachment"), fileName);
                            file.SaveAs(savePath);
                            FatherLoansAttachment = "/Uploads/CovidDocuments/LoansAttachment/" + fileName;
                        }
                        catch (Exception)
                        {
                            // A failed save (no extension, rejected name or write error) does not
                            // fail the request. Clearing the variable lets the fallback below use
                            // the client-supplied value instead.
                            FatherLoansAttachment = "";
                        }
                    }
                    // This fallback runs when no file part was sent or the save failed. Whatever
                    // string the client passed in the JSON under the same key goes to the
                    // procedure instead of an empty string. When neither source has a value, the
                    // parameter is "".
                    if (string.IsNullOrEmpty(FatherLoansAttachment))
                    {
                        FatherLoansAttachment = jsonObj.jsonObj.getString(Args, "FatherLoansAttachment", "");
                    }

                    // Save Mother's Loans Attachment File
                    if (attachments.Count > 0 && attachments["MotherLoansAttachment"] != null)
                    {
                        // These are the same steps as for the father's loan file, but with prefix
                        // "M". Both land in the LoansAttachment folder, so only the prefix keeps
                        // the father's and mother's names apart for one Code and extension.
                        var file = attachments["MotherLoansAttachment"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("M", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/LoansAttachment"), fileName);
                            file.SaveAs(savePath);
                            MotherLoansAttachment = "/Uploads/CovidDocuments/LoansAttachment/" + fileName;
                        }
                        catch (Exception)
                        {
                            MotherLoansAttachment = "";
                        }
                    }
                    if (string.IsNullOrEmpty(MotherLoansAttachment))
                    {
                        MotherLoansAttachment = jsonObj.jsonObj.getString(Args, "MotherLoansAttachment", "");
                    }

                    // Save Father's Social Security Document File
                    if (attachments.Count > 0 && attachments["FatherSocialSecurityDocument"] != null)
                    {
                        // Social security documents use their own folder. As in every block, the
                        // folder string passed to getWCFPath and the URL prefix stored below must
                        // stay identical.
                        var file = attachments["FatherSocialSecurityDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("F", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/SocialSecurityDocuments"), fileName);
                            file.SaveAs(savePath);
                            FatherSocialSecurityDocument = "/Uploads/CovidDocuments/SocialSecurityDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            FatherSocialSecurityDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(FatherSocialSecurityDocument))
                    {
                        FatherSocialSecurityDocument = jsonObj.jsonObj.getString(Args, "FatherSocialSecurityDocument", "");
                    }

                    // Save Mother's Social Security Document File
                    if (attachments.Count > 0 && attachments["MotherSocialSecurityDocument"] != null)
                    {
                        // This is the mother's counterpart in the SocialSecurityDocuments folder.
                        // Its outcome is independent of the father's block, so one can succeed
                        // while the other falls back to the JSON value.
                        var file = attachments["MotherSocialSecurityDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("M", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/SocialSecurityDocuments"), fileName);
                            file.SaveAs(savePath);
                            MotherSocialSecurityDocument = "/Uploads/CovidDocuments/SocialSecurityDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            MotherSocialSecurityDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(MotherSocialSecurityDocument))
                    {
                        MotherSocialSecurityDocument = jsonObj.jsonObj.getString(Args, "MotherSocialSecurityDocument", "");
                    }

                    // Save Father's Work License Document File
                    if (attachments.Count > 0 && attachments["FatherWorkLicenseDocument"] != null)
                    {
                        // Work licence files follow the same naming, folder and fallback rules. A
                        // failure here is swallowed just like the others, so the request still
                        // proceeds to the database.
                        var file = attachments["FatherWorkLicenseDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("F", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/WorkLicenseDocuments"), fileName);
                            file.SaveAs(savePath);
                            FatherWorkLicenseDocument = "/Uploads/CovidDocuments/WorkLicenseDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            FatherWorkLicenseDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(FatherWorkLicenseDocument))
                    {
                        FatherWorkLicenseDocument = jsonObj.jsonObj.getString(Args, "FatherWorkLicenseDocument", "");
                    }

                    // Save Mother's Work License Document File
                    if (attachments.Count > 0 && attachments["MotherWorkLicenseDocument"] != null)
                    {
                        // This is the mother's work licence with prefix "M", saved into the same
                        // WorkLicenseDocuments folder as the father's.
                        var file = attachments["MotherWorkLicenseDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("M", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/WorkLicenseDocuments"), fileName);
                            file.SaveAs(savePath);
                            MotherWorkLicenseDocument = "/Uploads/CovidDocuments/WorkLicenseDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            MotherWorkLicenseDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(MotherWorkLicenseDocument))
                    {
                        MotherWorkLicenseDocument = jsonObj.jsonObj.getString(Args, "MotherWorkLicenseDocument", "");
                    }

                    // Save Father's Land Documents File
                    if (attachments.Count > 0 && attachments["FatherLandDocument"] != null)
                    {
                        // Land documents for the father go into the LandDocuments folder using the
                        // same name rule.
                        var file = attachments["FatherLandDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("F", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/LandDocuments"), fileName);
                            file.SaveAs(savePath);
                            FatherLandDocument = "/Uploads/CovidDocuments/LandDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            FatherLandDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(FatherLandDocument))
                    {
                        FatherLandDocument = jsonObj.jsonObj.getString(Args, "FatherLandDocument", "");
                    }

                    // Save Mother's Land Documents File
                    if (attachments.Count > 0 && attachments["MotherLandDocument"] != null)
                    {
                        // This is the last upload block. After it, all eight variables are
                        // settled, and nothing changes them before they are bound as parameters.
                        var file = attachments["MotherLandDocument"];
                        try
                        {
                            var fileName = getCovidDocumentFileName("M", jsonObj.jsonObj.getString(Args, "Code", ""), file.FileName);
                            savePath = Path.Combine(getWCFPath("Uploads/CovidDocuments/LandDocuments"), fileName);
                            file.SaveAs(savePath);
                            MotherLandDocument = "/Uploads/CovidDocuments/LandDocuments/" + fileName;
                        }
                        catch (Exception)
                        {
                            MotherLandDocument = "";
                        }
                    }
                    if (string.IsNullOrEmpty(MotherLandDocument))
                    {
                        MotherLandDocument = jsonObj.jsonObj.getString(Args, "MotherLandDocument", "");
                    }

                    // The connection is created only after all uploads are handled. Files saved
                    // above therefore stay on disk even when the procedure call throws or returns
                    // an error code.
                    using (conn = getConnection(CONN_MAIN))
                    {
                        // Every value is passed through a SqlParameter rather than concatenated
                        // into SQL text. The stored procedure receives parameters by name, so the
                        // order of the Add calls does not matter, but each name must exist in the
                        // procedure's signature.
                        cmd = new SqlCommand("web_Save_FundApplicationForm", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Missing integer keys become 0, missing strings "", missing amounts 0f
                        // and missing flags false. So each parameter is still added when the
                        // client omits a field.
                        cmd.Parameters.Add(new SqlParameter("@ID", (jsonObj.jsonObj.getInt(Args, "ID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@Code", (jsonObj.jsonObj.getString(Args, "Code", ""))));

                        cmd.Parameters.Add(new SqlParameter("@SchoolID", (jsonObj.jsonObj.getInt(Args, "SchoolID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherID", (jsonObj.jsonObj.getInt(Args, "FatherID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@Name", (jsonObj.jsonObj.getString(Args, "Name", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherFirstName", (jsonObj.jsonObj.getString(Args, "FatherFirstName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherSecondName", (jsonObj.jsonObj.getString(Args, "FatherSecondName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherThirdName", (jsonObj.jsonObj.getString(Args, "FatherThirdName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherFamilyName", (jsonObj.jsonObj.getString(Args, "FatherFamilyName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherFirstNameE", (jsonObj.jsonObj.getString(Args, "FatherFirstNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherSecondNameE", (jsonObj.jsonObj.getString(Args, "FatherSecondNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherThirdNameE", (jsonObj.jsonObj.getString(Args, "FatherThirdNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherFamilyNameE", (jsonObj.jsonObj.getString(Args, "FatherFamilyNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherNumber", (jsonObj.jsonObj.getString(Args, "FatherNumber", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherEMail", (jsonObj.jsonObj.getString(Args, "FatherEMail", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherWorkSectorID", (jsonObj.jsonObj.getInt(Args, "FatherWorkSectorID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherEmploymentStatusID", (jsonObj.jsonObj.getInt(Args, "FatherEmploymentStatusID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherJobTitle", (jsonObj.jsonObj.getString(Args, "FatherJobTitle", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherWorkPlace", (jsonObj.jsonObj.getString(Args, "FatherWorkPlace", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FatherWorkCity", (jsonObj.jsonObj.getString(Args, "FatherWorkCity", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherFirstName", (jsonObj.jsonObj.getString(Args, "MotherFirstName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherSecondName", (jsonObj.jsonObj.getString(Args, "MotherSecondName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherThirdName", (jsonObj.jsonObj.getString(Args, "MotherThirdName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherFamilyName", (jsonObj.jsonObj.getString(Args, "MotherFamilyName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherFirstNameE", (jsonObj.jsonObj.getString(Args, "MotherFirstNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherSecondNameE", (jsonObj.jsonObj.getString(Args, "MotherSecondNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherThirdNameE", (jsonObj.jsonObj.getString(Args, "MotherThirdNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherFamilyNameE", (jsonObj.jsonObj.getString(Args, "MotherFamilyNameE", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherNumber", (jsonObj.jsonObj.getString(Args, "MotherNumber", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherEMail", (jsonObj.jsonObj.getString(Args, "MotherEMail", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherWorkSectorID", (jsonObj.jsonObj.getInt(Args, "MotherWorkSectorID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherEmploymentStatusID", (jsonObj.jsonObj.getInt(Args, "MotherEmploymentStatusID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherJobTitle", (jsonObj.jsonObj.getString(Args, "MotherJobTitle", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherWorkCity", (jsonObj.jsonObj.getString(Args, "MotherWorkCity", ""))));
                        cmd.Parameters.Add(new SqlParameter("@MotherWorkPlace", (jsonObj.jsonObj.getString(Args, "MotherWorkPlace", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfFamilyMembers", (jsonObj.jsonObj.getInt(Args, "NoOfFamilyMembers", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfChildrenInNOS", (jsonObj.jsonObj.getInt(Args, "NoOfChildrenInNOS", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfChildrenInOtherSchools", (jsonObj.jsonObj.getInt(Args, "NoOfChildrenInOtherSchools", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FirstStudentName", (jsonObj.jsonObj.getString(Args, "FirstStudentName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@SecondStudentName", (jsonObj.jsonObj.getString(Args, "SecondStudentName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@ThirdStudentName", (jsonObj.jsonObj.getString(Args, "ThirdStudentName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FourthStudentName", (jsonObj.jsonObj.getString(Args, "FourthStudentName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FifthStudentName", (jsonObj.jsonObj.getString(Args, "FifthStudentName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FirstStudentClass", (jsonObj.jsonObj.getString(Args, "FirstStudentClass", ""))));
                        cmd.Parameters.Add(new SqlParameter("@SecondStudentClass", (jsonObj.jsonObj.getString(Args, "SecondStudentClass", ""))));
                        cmd.Parameters.Add(new SqlParameter("@ThirdStudentClass", (jsonObj.jsonObj.getString(Args, "ThirdStudentClass", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FourthStudentClass", (jsonObj.jsonObj.getString(Args, "FourthStudentClass", ""))));
                        cmd.Parameters.Add(new SqlParameter("@FifthStudentClass", (jsonObj.jsonObj.getString(Args, "FifthStudentClass", ""))));
                        // Tuition and income amounts are read with getFloat, so they travel in
                        // single precision until the database converts them.
                        cmd.Parameters.Add(new SqlParameter("@FirstStudentTuitions", (jsonObj.jsonObj.getFloat(Args, "FirstStudentTuitions", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@SecondStudentTuitions", (jsonObj.jsonObj.getFloat(Args, "SecondStudentTuitions", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@ThirdStudentTuitions", (jsonObj.jsonObj.getFloat(Args, "ThirdStudentTuitions", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FourthStudentTuitions", (jsonObj.jsonObj.getFloat(Args, "FourthStudentTuitions", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FifthStudentTuitions", (jsonObj.jsonObj.getFloat(Args, "FifthStudentTuitions", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@HouseOwnershipID", (jsonObj.jsonObj.getInt(Args, "HouseOwnershipID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@ResidenceID", (jsonObj.jsonObj.getInt(Args, "ResidenceID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@PlaceOfResidence", (jsonObj.jsonObj.getString(Args, "PlaceOfResidence", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfCars", (jsonObj.jsonObj.getInt(Args, "NoOfCars", 0))));

                        // Private Businesses -- Family Enterprise (بيزنس عائلي)
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusiness", (jsonObj.jsonObj.getBool(Args, "PrivateBusiness", false))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessName1", (jsonObj.jsonObj.getString(Args, "PrivateBusinessName1", ""))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessParticipationRate1ID", (jsonObj.jsonObj.getInt(Args, "PrivateBusinessParticipationRate1ID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfEmployees1", (jsonObj.jsonObj.getInt(Args, "NoOfEmployees1", 0))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessName2", (jsonObj.jsonObj.getString(Args, "PrivateBusinessName2", ""))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessParticipationRate2ID", (jsonObj.jsonObj.getInt(Args, "PrivateBusinessParticipationRate2ID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfEmployees2", (jsonObj.jsonObj.getInt(Args, "NoOfEmployees2", 0))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessName3", (jsonObj.jsonObj.getString(Args, "PrivateBusinessName3", ""))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessParticipationRate3ID", (jsonObj.jsonObj.getInt(Args, "PrivateBusinessParticipationRate3ID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfEmployees3", (jsonObj.jsonObj.getInt(Args, "NoOfEmployees3", 0))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessName4", (jsonObj.jsonObj.getString(Args, "PrivateBusinessName4", ""))));
                        cmd.Parameters.Add(new SqlParameter("@PrivateBusinessParticipationRate4ID", (jsonObj.jsonObj.getInt(Args, "PrivateBusinessParticipationRate4ID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@NoOfEmployees4", (jsonObj.jsonObj.getInt(Args, "NoOfEmployees4", 0))));

                        // Records: Before the Pandemic
                        cmd.Parameters.Add(new SqlParameter("@FatherYearlyIncome", (jsonObj.jsonObj.getFloat(Args, "FatherYearlyIncome", 0f))));
                        // Each pre-pandemic income source is sent as an amount plus two lookup
                        // ids, one for duration and one for rate, passed as received with 0 as the
                        // default.
                        cmd.Parameters.Add(new SqlParameter("@FatherYearlyIncomePandemicDurationID", (jsonObj.jsonObj.getInt(Args, "FatherYearlyIncomePandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherYearlyIncomePandemicRateID", (jsonObj.jsonObj.getInt(Args, "FatherYearlyIncomePandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherYearlyIncome", (jsonObj.jsonObj.getFloat(Args, "MotherYearlyIncome", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherYearlyIncomePandemicDurationID", (jsonObj.jsonObj.getInt(Args, "MotherYearlyIncomePandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherYearlyIncomePandemicRateID", (jsonObj.jsonObj.getInt(Args, "MotherYearlyIncomePandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRetirementSalary", (jsonObj.jsonObj.getFloat(Args, "FatherRetirementSalary", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRetirementSalaryPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "FatherRetirementSalaryPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRetirementSalaryPandemicRateID", (jsonObj.jsonObj.getInt(Args, "FatherRetirementSalaryPandemicRateID", 0))));
                        // This value is read with getInt, unlike the neighbouring amounts read
                        // with getFloat, so any fractional part the client sends does not reach
                        // the procedure as a fraction.
                        cmd.Parameters.Add(new SqlParameter("@MotherRetirementSalary", (jsonObj.jsonObj.getInt(Args, "MotherRetirementSalary", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRetirementSalaryPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "MotherRetirementSalaryPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRetirementSalaryPandemicRateID", (jsonObj.jsonObj.getInt(Args, "MotherRetirementSalaryPandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRealEstateIncome", (jsonObj.jsonObj.getFloat(Args, "FatherRealEstateIncome", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRealEstatePandemicDurationID", (jsonObj.jsonObj.getInt(Args, "FatherRealEstatePandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRealEstatePandemicRateID", (jsonObj.jsonObj.getInt(Args, "FatherRealEstatePandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRealEstateIncome", (jsonObj.jsonObj.getFloat(Args, "MotherRealEstateIncome", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRealEstatePandemicDurationID", (jsonObj.jsonObj.getInt(Args, "MotherRealEstatePandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRealEstatePandemicRateID", (jsonObj.jsonObj.getInt(Args, "MotherRealEstatePandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherOtherIncomeSources", (jsonObj.jsonObj.getFloat(Args, "FatherOtherIncomeSources", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherOtherIncomeSourcesPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "FatherOtherIncomeSourcesPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherOtherIncomeSourcesPandemicRateID", (jsonObj.jsonObj.getInt(Args, "FatherOtherIncomeSourcesPandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherOtherIncomeSources", (jsonObj.jsonObj.getFloat(Args, "MotherOtherIncomeSources", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherOtherIncomeSourcesPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "MotherOtherIncomeSourcesPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherOtherIncomeSourcesPandemicRateID", (jsonObj.jsonObj.getInt(Args, "MotherOtherIncomeSourcesPandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherIncomeFromPrivateBusiness", (jsonObj.jsonObj.getFloat(Args, "FatherIncomeFromPrivateBusiness", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherIncomeFromPrivateBusinessPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "FatherIncomeFromPrivateBusinessPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@FatherIncomeFromPrivateBusinessPandemicRateID", (jsonObj.jsonObj.getInt(Args, "FatherIncomeFromPrivateBusinessPandemicRateID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherIncomeFromPrivateBusiness", (jsonObj.jsonObj.getFloat(Args, "MotherIncomeFromPrivateBusiness", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherIncomeFromPrivateBusinessPandemicDurationID", (jsonObj.jsonObj.getInt(Args, "MotherIncomeFromPrivateBusinessPandemicDurationID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@MotherIncomeFromPrivateBusinessPandemicRateID", (jsonObj.jsonObj.getInt(Args, "MotherIncomeFromPrivateBusinessPandemicRateID", 0))));

                        // Records: After the Pandemic
                        cmd.Parameters.Add(new SqlParameter("@FatherYearlyIncomeAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "FatherYearlyIncomeAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherYearlyIncomeAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "MotherYearlyIncomeAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRetirementSalaryAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "FatherRetirementSalaryAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRetirementSalaryAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "MotherRetirementSalaryAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherRealEstateIncomeAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "FatherRealEstateIncomeAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherRealEstateIncomeAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "MotherRealEstateIncomeAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherOtherIncomeSourcesAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "FatherOtherIncomeSourcesAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherOtherIncomeSourcesAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "MotherOtherIncomeSourcesAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@FatherIncomeFromPrivateBusinessAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "FatherIncomeFromPrivateBusinessAfterPandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@MotherIncomeFromPrivateBusinessAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "MotherIncomeFromPrivateBusinessAfterPandemic", 0f))));
                        // Both totals are taken from the client exactly as sent. Nothing here
                        // recomputes them from the individual income fields above.
                        cmd.Parameters.Add(new SqlParameter("@TotalYearlyIncomeBeforePandemic", (jsonObj.jsonObj.getFloat(Args, "TotalYearlyIncomeBeforePandemic", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@TotalYearlyIncomeAfterPandemic", (jsonObj.jsonObj.getFloat(Args, "TotalYearlyIncomeAfterPandemic", 0f))));

                        cmd.Parameters.Add(new SqlParameter("@FirstLoanID", (jsonObj.jsonObj.getInt(Args, "FirstLoanID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@SecondLoanID", (jsonObj.jsonObj.getInt(Args, "SecondLoanID", 0))));
                        cmd.Parameters.Add(new SqlParameter("@ThirdLoanID", (jsonObj.jsonObj.getInt(Args, "ThirdLoanID", 0))));
                        // The flag and the other party's name and amount are sent together as
                        // received, with no check that they agree.
                        cmd.Parameters.Add(new SqlParameter("@StudentsOtherExemptions", (jsonObj.jsonObj.getBool(Args, "StudentsOtherExemptions", false))));
                        cmd.Parameters.Add(new SqlParameter("@OtherPartiesName", (jsonObj.jsonObj.getString(Args, "OtherPartiesName", ""))));
                        cmd.Parameters.Add(new SqlParameter("@OtherPartiesFundingAmount", (jsonObj.jsonObj.getFloat(Args, "OtherPartiesFundingAmount", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@PandemicDescription", (jsonObj.jsonObj.getString(Args, "PandemicDescription", ""))));
                        // The date arrives as a string and is converted by getSQLDate before
                        // binding. A missing value reaches getSQLDate as "".
                        cmd.Parameters.Add(new SqlParameter("@ApplicationDate", getSQLDate(jsonObj.jsonObj.getString(Args, "ApplicationDate", ""))));
                        cmd.Parameters.Add(new SqlParameter("@ConfirmedApplication", (jsonObj.jsonObj.getBool(Args, "ConfirmedApplication", false))));

                        // These bind the document references resolved by the upload blocks above,
                        // after all file handling has finished.
                        cmd.Parameters.Add(new SqlParameter("@FatherLoansAttachment", FatherLoansAttachment));
                        cmd.Parameters.Add(new SqlParameter("@FatherSocialSecurityDocument", FatherSocialSecurityDocument));
                        cmd.Parameters.Add(new SqlParameter("@MotherLoansAttachment", MotherLoansAttachment));
                        cmd.Parameters.Add(new SqlParameter("@MotherSocialSecurityDocument", MotherSocialSecurityDocument));
                        cmd.Parameters.Add(new SqlParameter("@FatherWorkLicenseDocument", FatherWorkLicenseDocument));
                        cmd.Parameters.Add(new SqlParameter("@FatherLandDocument", FatherLandDocument));
                        cmd.Parameters.Add(new SqlParameter("@MotherWorkLicenseDocument", MotherWorkLicenseDocument));
                        cmd.Parameters.Add(new SqlParameter("@MotherLandDocument", MotherLandDocument));

                        // Like the PrivateBusiness flag, the HasLoans and ChildrenInOtherSchools
                        // flags are sent alongside their related amount and id fields without
                        // gating them.
                        cmd.Parameters.Add(new SqlParameter("@IsMotherWork", (jsonObj.jsonObj.getBool(Args, "IsMotherWork", false))));
                        cmd.Parameters.Add(new SqlParameter("@ChildrenInOtherSchools", (jsonObj.jsonObj.getBool(Args, "ChildrenInOtherSchools", false))));
                        cmd.Parameters.Add(new SqlParameter("@HasLoans", (jsonObj.jsonObj.getBool(Args, "HasLoans", false))));
                        cmd.Parameters.Add(new SqlParameter("@FirstLoanAmount", (jsonObj.jsonObj.getFloat(Args, "FirstLoanAmount", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@SecondLoanAmount", (jsonObj.jsonObj.getFloat(Args, "SecondLoanAmount", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@ThirdLoanAmount", (jsonObj.jsonObj.getFloat(Args, "ThirdLoanAmount", 0f))));
                        // CurrentUser comes from the JSON body, not from the authenticated
                        // session. CurrentComputer is always sent as an empty string.
                        cmd.Parameters.Add(new SqlParameter("@CurrentUser", (jsonObj.jsonObj.getString(Args, "CurrentUser", ""))));
                        cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                        cmd.Parameters.Add(new SqlParameter("@AllowDuplicateName", (jsonObj.jsonObj.getBool(Args, "AllowDuplicateName", false))));

                        // The NOSStudent name, class and tuition fields form a second set of five
                        // slots, separate from the First to Fifth student fields above. Each slot
                        // is sent as received.
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentName1", (jsonObj.jsonObj.getString(Args, "NOSStudentName1", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentName2", (jsonObj.jsonObj.getString(Args, "NOSStudentName2", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentName3", (jsonObj.jsonObj.getString(Args, "NOSStudentName3", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentName4", (jsonObj.jsonObj.getString(Args, "NOSStudentName4", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentName5", (jsonObj.jsonObj.getString(Args, "NOSStudentName5", ""))));

                        cmd.Parameters.Add(new SqlParameter("@NOSStudentClass1", (jsonObj.jsonObj.getString(Args, "NOSStudentClass1", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentClass2", (jsonObj.jsonObj.getString(Args, "NOSStudentClass2", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentClass3", (jsonObj.jsonObj.getString(Args, "NOSStudentClass3", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentClass4", (jsonObj.jsonObj.getString(Args, "NOSStudentClass4", ""))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentClass5", (jsonObj.jsonObj.getString(Args, "NOSStudentClass5", ""))));

                        cmd.Parameters.Add(new SqlParameter("@NOSStudentTuitions1", (jsonObj.jsonObj.getFloat(Args, "NOSStudentTuitions1", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentTuitions2", (jsonObj.jsonObj.getFloat(Args, "NOSStudentTuitions2", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentTuitions3", (jsonObj.jsonObj.getFloat(Args, "NOSStudentTuitions3", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentTuitions4", (jsonObj.jsonObj.getFloat(Args, "NOSStudentTuitions4", 0f))));
                        cmd.Parameters.Add(new SqlParameter("@NOSStudentTuitions5", (jsonObj.jsonObj.getFloat(Args, "NOSStudentTuitions5", 0f))));

                        // The connection opens only after the full parameter list is built, so a
                        // failure while reading the JSON happens before any database round trip.
                        conn.Open();
                        // ExecuteScalar returns the first column of the first row. If no row comes
                        // back, the call on the null result throws, and a non-numeric value makes
                        // int.Parse throw; the outer catch reports both through handleException.
                        // Example: a returned 57 is treated as success, while 0 or -3 is treated
                        // as an error code.
                        int newID = int.Parse(cmd.ExecuteScalar().ToString());
                        if (newID < 1)
                        {
                            // Values below 1 are the procedure's error signal. The same number is
                            // copied to ErrorNumber and Result, which the client receives in the
                            // JSON, and no email is sent on this path.
                            r.Error = true;
                            r.ErrorNumber = newID;
                            r.Result = newID;
                        }
                        else
                        {
                            // The English half uses left-to-right layout. Name is concatenated
                            // into the HTML exactly as received from the JSON.
                            string emailBodyEN = @"<div style='text-align:left;direction:ltr'>";
                            emailBodyEN = emailBodyEN + @"<p>Dear Mr. " + jsonObj.jsonObj.getString(Args, "Name", "") + @",</p>";
                            emailBodyEN += @"<p>Your application has been received successfully and you will be contacted as soon as possible after your application is reviewed by the committee.</p>";
                            emailBodyEN += @"</div>";

                            // This is the Arabic counterpart of the same acknowledgement, laid out
                            // right to left so each half renders in its own direction once the two
                            // are joined.
                            string emailBodyAR = @"<div style='text-align:right;direction:rtl'>";
                            emailBodyAR = emailBodyAR + @"<p>السيد " + jsonObj.jsonObj.getString(Args, "Name", "") + @" المحترم,</p>";
                            emailBodyAR += @"<p>قدم تم استلام طلبك بنجاح و سيتم التواصل معكم بالسرعة الممكنة بعد دراسة الطلب من قبل اللجنة المختصة.</p>";
                            emailBodyAR += @"</div>";

                            // Send email to the father
                            string emailBody = emailBodyEN + "<br/>" + emailBodyAR;
                            // The email is sent on a separate thread, so the response returns
                            // without waiting for mail delivery. The lambda captures Args and
                            // emailBody, neither of which is modified after this point.
                            Thread thread = new Thread(() =>
                            {
                                // Any exception inside the thread must be caught here. An
                                // unhandled exception on a plain Thread terminates the process,
                                // and the outer catch has already finished by the time the thread
                                // runs.
                                try
                                {
                                // Credentials are read from configuration when the thread runs.
                                // The recipient is the FatherEMail value from the JSON, and both
                                // language halves go into one body.
                                sendEmailWithAccount(Utils.getConfiguration("covid_email_username").ToString(), Utils.getConfiguration("covid_email_password").ToString(), jsonObj.jsonObj.getString(Args, "FatherEMail", ""), "Covid19 Fund Application", emailBody, null, true);
                                }
                                catch (Exception threadEx)
                                {
                                    Utils.writeToErrorLog(threadEx.Message);
                                }
                            });
                            // The thread is started but never joined. The save is reported as
                            // successful even if sending the email later fails and only an
                            // error-log line records it.
                            thread.Start();

                        }
                        // The connection is closed here on both the error-code and success paths.
                        // disposeSQL in finally still receives it afterwards.
                        conn.Close();
                    }

                }
                catch (Exception ex)
                {
                    // This catches any failure not absorbed by a per-file handler, including a
                    // missing HTTP context, conversion errors while reading the JSON, SQL errors
                    // and an unparsable scalar. handleException records each one in r with this
                    // identifier string.
                    handleException(ex, "3-sisdef-50001", r);
                }
                finally
                {
                    // This runs after both success and failure, so the connection and command are
                    // handed to disposeSQL even when an exception skipped the rest of the using
                    // block.
                    disposeSQL(conn, cmd, reader);
                }
            }
            else
            {
                // For an unauthenticated request, r carries only what handleSessionError writes,
                // and none of the upload or database steps have run.
                handleSessionError(r);
            }
            // r is serialized into the JSON stream the client reads. This is the method's only
            // return point.
            return Utils.json(r);
        }

        /// <summary>
        /// The stored file name is built from the prefix, the application code and the uploaded
        /// file's extension, discarding the client's own base name. When the result is unusable the
        /// method throws instead of returning, and each caller turns that into an empty document
        /// path followed by its JSON fallback.
        /// </summary>
        private static string getCovidDocumentFileName(string prefix, string code, string uploadedFileName)
        {
            // LastIndexOf keeps only the final extension, including the dot: "scan.tar.pdf" yields
            // ".pdf". With no dot, LastIndexOf returns -1 and Substring(-1) throws
            // ArgumentOutOfRangeException, so uploads without an extension never produce a name.
            var ext = uploadedFileName.Substring(uploadedFileName.LastIndexOf("."));
            var name = prefix + code + ext;
            // Comparing the name with Path.GetFileName rejects any result that contains a
            // directory part, such as a Code with a slash or backslash. For example, "F../x.pdf"
            // reduces to "x.pdf", differs from the original and is rejected. The second test
            // rejects any extension that Utils.isServerScript flags.
            if (name != Path.GetFileName(name) || Utils.isServerScript(ext))
            {
                // The ArgumentException is caught by the calling upload block, not by the outer
                // handler, so a rejected name never fails the whole request.
                throw new ArgumentException("Invalid document file name.");
            }
            return name;
        }
    }
}
