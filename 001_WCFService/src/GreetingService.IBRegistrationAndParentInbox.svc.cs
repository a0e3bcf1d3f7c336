/*
 * Web endpoints that save an IB student registration level, record a parent's or student's
 * confirmation of that registration, save a student academic card and list a parent's inbox
 * messages, plus a private helper that builds a parent profile dictionary. Each public endpoint
 * follows the same path: it checks the session, parses the JSON argument into a dictionary, passes
 * its values to a stored procedure or query on CONN_MAIN and returns a Response through
 * Utils.json. Errors are caught, passed to Utils.handleException with an endpoint-specific code,
 * and SQL objects are released by Utils.disposeSQL in finally. The profile helper reads the parent
 * row from a selectable connection and the contract-view flags from CONN_MAIN, then merges both
 * into one dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web.Script.Serialization;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Newtonsoft.Json.Serialization;
using WCF.Service.jsonObj;
using System.Data;
using GemBox.Document;
using System.ServiceModel.Channels;
using System.Security.Cryptography;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region SaveStudentCourseRegistration

        /// <summary>
        /// Saves one IB registration record through the Web_Save_IBStudentRegistrationLevel
        /// procedure and returns the id the procedure reports, or an error response when that id is
        /// below 1.
        /// </summary>
        public Stream web_saveIBStudentRegistrationLevel(string Arg)
        {
            Response response = new Response();
            // The session check runs before any parsing or database work, so an unauthenticated
            // call returns only the session error and never opens a connection.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                // Every field below is read with a default, so a key missing from the JSON becomes
                // 0, 0.0 or an empty string rather than failing; for example, omitting SchoolID
                // sends @SchoolID = 0.
                Dictionary<string, object> objX = Utils.parseObject(Arg);
                // The using block disposes the connection when it ends; the finally block still
                // calls disposeSQL so the command is released on the exception path as well.
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("Web_Save_IBStudentRegistrationLevel", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(objX, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(objX, "Code", "")));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objX, "StudentID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objX, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objX, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objX, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TotalPrice", jsonObj.jsonObj.getDouble(objX, "TotalPrice", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TotalCertificationFees", jsonObj.jsonObj.getDouble(objX, "TotalCertificationFees", 0)));
                    cmd.Parameters.Add(new SqlParameter("@Total", jsonObj.jsonObj.getDouble(objX, "Total", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TotalOfSubject", jsonObj.jsonObj.getInt(objX, "TotalOfSubject", 0)));
                    cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(objX, "TermYear", 0)));
                    cmd.Parameters.Add(new SqlParameter("@IBProgram", jsonObj.jsonObj.getInt(objX, "IBProgram", 0)));
                    cmd.Parameters.Add(new SqlParameter("@IBClassification", jsonObj.jsonObj.getInt(objX, "IBClassification", 0)));
                    // The registration date arrives as text and is converted by Utils.getSQLDate;
                    // when the key is absent, the empty-string default is what gets converted.
                    cmd.Parameters.Add(new SqlParameter("@RegistrationDate", Utils.getSQLDate(jsonObj.jsonObj.getString(objX, "RegistrationDate", ""))));
                    // The @StdDetails parameter is filled from the JSON key StrDetails, so clients
                    // must send the details under that key name for them to reach the procedure.
                    cmd.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(objX, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@DeletedSubjects", jsonObj.jsonObj.getString(objX, "DeletedSubjects", "")));
                    // The acting user comes from the server-side session rather than from the
                    // request, and @CurrentComputer is always sent as an empty string.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // ExecuteScalar returns the first column of the first row; if the procedure
                    // returns no row the result is null and ToString throws, and a non-numeric
                    // value makes Int32.Parse throw, both landing in the catch below.
                    int id = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Values below 1 are treated as a failure code from the procedure: a result of
                    // -2 gives Error = true, ErrorNumber = -2 and the fixed message text as
                    // Result.
                    if (id < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = id;
                        response.Result = "Could not save Template";
                    }
                    else
                    {
                        // A positive value is the saved record's id and is returned as Result, for
                        // example Result = 57.
                        response.Result = id;
                    }

                }
            }
            catch (Exception e)
            {
                // The code string identifies this endpoint in whatever Utils.handleException
                // records or returns for the failure.
                Utils.handleException(e, "2-sis-10055", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }

            return Utils.json(response);
        }

        #endregion

        #region Confirm IB Registeration By Parent

        /// <summary>
        /// Records a confirmation decision for an IB registration through
        /// Web_confirmIBRegistrationByStudent, using the same scalar-id and error convention as the
        /// save endpoint above.
        /// </summary>
        public Stream web_confirmIBStudentRegistration(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> objX = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("Web_confirmIBRegistrationByStudent", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(objX, "ID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(objX, "StudentID", 0)));
                    // ConfirmStatus defaults to false, so a request that omits it is sent to the
                    // procedure as a refusal rather than rejected.
                    cmd.Parameters.Add(new SqlParameter("@ConfirmStatus", jsonObj.jsonObj.getBool(objX, "ConfirmStatus", false)));
                    // UserType defaults to 0 when absent; the procedure receives it as given.
                    cmd.Parameters.Add(new SqlParameter("@UserType",jsonObj.jsonObj.getInt(objX, "UserType", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    conn.Open();
                    // Same conversion as the save endpoint: a missing row or non-integer result
                    // throws and is reported through handleException.
                    int id = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // An id below 1 marks failure and is copied into ErrorNumber, so callers can
                    // tell procedure error codes apart.
                    if (id < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = id;
                        response.Result = "Could not save Template";
                    }
                    else
                    {
                        response.Result = id;
                    }

                }
            }
            catch (Exception e)
            {
                // This code string distinguishes failures of the confirmation endpoint from those
                // of the other endpoints.
                Utils.handleException(e, "2-sis-107055", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }

            return Utils.json(response);
        }

        #endregion

        #region SaveAcademicCard

        /// <summary>
        /// Saves a student academic card for one school, class, section, semester, subject and exam
        /// through Web_Save_StudentAcademicCard, returning the procedure's id or an error.
        /// </summary>
        public Stream web_saveStudentAcademicCard(string Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> objX = Utils.parseObject(Arg);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    cmd = new SqlCommand("Web_Save_StudentAcademicCard", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // All identifiers default to 0 when absent from the JSON, so an incomplete
                    // request still reaches the procedure with zero ids.
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(objX, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(objX, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(objX, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(objX, "SemesterID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(objX, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@AcademicExamID", jsonObj.jsonObj.getInt(objX, "AcademicExamID", 0)));

                    // The details are passed through unchanged as text under @StrDetails; any
                    // parsing of their content happens in the procedure, not here.
                    cmd.Parameters.Add(new SqlParameter("@StrDetails", jsonObj.jsonObj.getString(objX, "StrDetails", "")));
                    cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(objX, "TermYear", 0)));

                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    conn.Open();
                    // A null or non-numeric scalar throws here and is reported through the catch,
                    // so no partial Result is set.
                    int id = Int32.Parse(cmd.ExecuteScalar().ToString());
                    conn.Close();

                    // Results below 1 become an error response carrying the procedure's value in
                    // ErrorNumber; positive results become Result.
                    if (id < 1)
                    {
                        response.Error = true;
                        response.ErrorNumber = id;
                        response.Result = "Could not save Template";
                    }
                    else
                    {
                        response.Result = id;
                    }

                }
            }
            catch (Exception e)
            {
                // The code string here identifies academic-card save failures.
                Utils.handleException(e, "2-std-1065055", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }

            return Utils.json(response);
        }

        #endregion

        #region getParentProfile

        /// <summary>
        /// Builds a flat dictionary describing one parent, including contact, identity, address and
        /// mother fields plus ten ViewDocument flags and a ViewedDocuments list. If no parent row
        /// matches, only the ViewDocument keys and ViewedDocuments are present. If anything throws
        /// inside the try, the result holds only an exception key with the message. A null
        /// connectionName throws before the try and reaches the caller.
        /// </summary>
        private Dictionary<string, object> getParentProfile(string ParentID, string connectionName = "")
        {

            Dictionary<string, object> itemInner = new Dictionary<string, object>();

            List<int> ViewedDocuments = new List<int>();

            // An empty connection name selects CONN_MAIN, so callers can omit the argument to read
            // the parent from the main database.
            if (connectionName.Equals(""))
            {
                connectionName = CONN_MAIN;
            }

            SqlConnection conn = null;
            SqlDataReader viewHasRow = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            SqlConnection connLang = null;
            SqlCommand getLang = null;
            try
            {
                using (connLang = Utils.getConnection(connectionName))
                {
                    connLang.Open();
                    // The left join keeps parents that have no FatherTuitionMaster row, and ISNULL
                    // turns their missing HideMarks into 0, which getBool then reads as false.
                    cmd = new SqlCommand("SELECT ISNULL(M.HideMarks,0) AS HideMarks,F.* FROM Std_Father AS F LEFT OUTER JOIN FatherTuitionMaster AS M ON F.ID=M.FatherID " +
                                            "WHERE F.ID = @ParentID", connLang);
                    cmd.Parameters.Add(new SqlParameter("@ParentID", ParentID));
                    rs = cmd.ExecuteReader();
                    // Each row replaces itemInner with a fresh dictionary, so if the join yields
                    // several rows for one parent the last row read is the one kept.
                    while (rs.Read())
                    {
                        itemInner = new Dictionary<string, object>();
                        itemInner["ParentID"] = jsonObj.jsonObj.getInt(rs, "ID", 0);
                        itemInner["HideMarks"] = jsonObj.jsonObj.getBool(rs, "HideMarks", false);
                        itemInner["Code"] = jsonObj.jsonObj.getString(rs, "Code", "");
                        itemInner["Name"] = jsonObj.jsonObj.getString(rs, "Name", "");
                        itemInner["FirstName"] = jsonObj.jsonObj.getString(rs, "FirstName", "");
                        itemInner["SecondName"] = jsonObj.jsonObj.getString(rs, "SecondName", "");
                        itemInner["ThirdName"] = jsonObj.jsonObj.getString(rs, "ThirdName", "");
                        itemInner["FamilyName"] = jsonObj.jsonObj.getString(rs, "FamilyName", "");
                        itemInner["NameE"] = jsonObj.jsonObj.getString(rs, "NameE", "");
                        itemInner["FirstNameE"] = jsonObj.jsonObj.getString(rs, "FirstNameE", "");
                        itemInner["SecondNameE"] = jsonObj.jsonObj.getString(rs, "SecondNameE", "");
                        itemInner["ThirdNameE"] = jsonObj.jsonObj.getString(rs, "ThirdNameE", "");
                        itemInner["FamilyNameE"] = jsonObj.jsonObj.getString(rs, "FamilyNameE", "");
                        itemInner["Tel"] = jsonObj.jsonObj.getString(rs, "Tel", "");
                        itemInner["Email"] = jsonObj.jsonObj.getString(rs, "Email", "");
                        // Mobile and FatherMobile are both filled from the FatherMobile column,
                        // and NationalNumber and FatherNationalNo both from FatherNationalNo, so
                        // clients can read either key and get the same value.
                        itemInner["Mobile"] = jsonObj.jsonObj.getString(rs, "FatherMobile", "");
                        itemInner["Address"] = jsonObj.jsonObj.getString(rs, "Address", "");
                        itemInner["NationalNumber"] = jsonObj.jsonObj.getString(rs, "FatherNationalNo", "");
                        itemInner["MotherNationalNo"] = jsonObj.jsonObj.getString(rs, "MotherNationalNo", "");
                        itemInner["ProfilePicture"] = jsonObj.jsonObj.getString(rs, "ProfilePicture", "");
                        itemInner["MotherMobile"] = jsonObj.jsonObj.getString(rs, "MotherMobile", "");
                        itemInner["EmergencyTel"] = jsonObj.jsonObj.getString(rs, "EmergencyTel", "");
                        itemInner["FatherWTel"] = jsonObj.jsonObj.getString(rs, "FatherWTel", "");
                        itemInner["MotherWTel"] = jsonObj.jsonObj.getString(rs, "MotherWTel", "");
                        itemInner["Education"] = jsonObj.jsonObj.getString(rs, "Education", "");
                        itemInner["MotherEducation"] = jsonObj.jsonObj.getString(rs, "MotherEducation", "");
                        itemInner["MotherJob"] = jsonObj.jsonObj.getString(rs, "MotherJob", "");
                        itemInner["IsSignedContract"] = jsonObj.jsonObj.getBool(rs, "IsSignedContract", false);
                        itemInner["IsRejectedContract"] = jsonObj.jsonObj.getBool(rs, "IsRejectedContract", false);
                        itemInner["ContactMobileSMS"] = jsonObj.jsonObj.getString(rs, "ContactMobileSMS", "");
                        itemInner["GuardianName"] = jsonObj.jsonObj.getString(rs, "GuardianName", "");
                        itemInner["GuardianRelation"] = jsonObj.jsonObj.getString(rs, "GuardianRelation", "");
                        itemInner["GuardianMobile"] = jsonObj.jsonObj.getString(rs, "GuardianMobile", "");
                        itemInner["GuardianEmail"] = jsonObj.jsonObj.getString(rs, "GuardianEmail", "");
                        itemInner["GuardianNationalNo"] = jsonObj.jsonObj.getString(rs, "GuardianNationalNo", "");
                        itemInner["FatherNationalNo"] = jsonObj.jsonObj.getString(rs, "FatherNationalNo", "");
                        itemInner["ForeignIdentificationNo"] = jsonObj.jsonObj.getString(rs, "ForeignIdentificationNo", "");
                        itemInner["FatherPassportNo"] = jsonObj.jsonObj.getString(rs, "FatherPassportNo", "");
                        itemInner["City"] = jsonObj.jsonObj.getString(rs, "City", "");
                        itemInner["Area"] = jsonObj.jsonObj.getString(rs, "Area", "");
                        itemInner["Street"] = jsonObj.jsonObj.getString(rs, "Street", "");
                        itemInner["BuildingNo"] = jsonObj.jsonObj.getString(rs, "BuildingNo", "");
                        itemInner["ApartNo"] = jsonObj.jsonObj.getString(rs, "ApartNo", "");
                        itemInner["POBox"] = jsonObj.jsonObj.getString(rs, "POBox", "");
                        itemInner["PostalCode"] = jsonObj.jsonObj.getString(rs, "PostalCode", "");
                        itemInner["FatherMobile"] = jsonObj.jsonObj.getString(rs, "FatherMobile", "");
                        // Keys assigned a second time from the same column, such as MotherMobile
                        // here, simply overwrite the earlier entry with an identical value.
                        itemInner["MotherMobile"] = jsonObj.jsonObj.getString(rs, "MotherMobile", "");
                        itemInner["MotherEmail"] = jsonObj.jsonObj.getString(rs, "MotherEmail", "");
                        itemInner["FatherCompanyName"] = jsonObj.jsonObj.getString(rs, "FatherCompanyName", "");
                        itemInner["Job"] = jsonObj.jsonObj.getString(rs, "Job", "");
                        itemInner["FatherWTel"] = jsonObj.jsonObj.getString(rs, "FatherWTel", "");
                        itemInner["Latitude"] = jsonObj.jsonObj.getString(rs, "Latitude", "");
                        itemInner["Longitude"] = jsonObj.jsonObj.getString(rs, "Longitude", "");
                        itemInner["MobileVerificationCode"] = jsonObj.jsonObj.getString(rs, "MobileVerificationCode", "");
                        itemInner["DidVerifyMobile"] = jsonObj.jsonObj.getBool(rs, "DidVerifyMobile", false);
                        itemInner["GParentEmail"] = jsonObj.jsonObj.getString(rs, "GParentEmail", "");

                        itemInner["MfirstName"] = jsonObj.jsonObj.getString(rs, "MfirstName", "");
                        itemInner["MsecondName"] = jsonObj.jsonObj.getString(rs, "MsecondName", "");
                        itemInner["MthirdName"] = jsonObj.jsonObj.getString(rs, "MthirdName", "");
                        itemInner["MfamilyName"] = jsonObj.jsonObj.getString(rs, "MfamilyName", "");
                        itemInner["MfirstNameE"] = jsonObj.jsonObj.getString(rs, "MfirstNameE", "");
                        itemInner["MsecondNameE"] = jsonObj.jsonObj.getString(rs, "MsecondNameE", "");
                        itemInner["MthirdNameE"] = jsonObj.jsonObj.getString(rs, "MthirdNameE", "");
                        itemInner["MfamilyNameE"] = jsonObj.jsonObj.getString(rs, "MfamilyNameE", "");

                        //Passport Details
                        itemInner["FatherPassportNo"] = jsonObj.jsonObj.getString(rs, "FatherPassportNo", "");
                        itemInner["FatherPassportDateIssued"] = jsonObj.jsonObj.getString(rs, "FatherPassportDateIssued", "");
                    }
                    // The parent reader is closed before the contract-steps query; connLang itself
                    // stays open until its using block ends.
                    rs.Close();
                    // This second query always uses CONN_MAIN, whatever connectionName selected
                    // for the parent query above.
                    using (conn = Utils.getConnection(CONN_MAIN))
                    {
                        getLang = new SqlCommand("SELECT ViewDocument1, ViewDocument2, ViewDocument3, ViewDocument4, ViewDocument5, ViewDocument6, ViewDocument7, ViewDocument8, ViewDocument9, ViewDocument10 FROM SignContractSteps WHERE ParentID = @ParentID", conn);
                        getLang.Parameters.Add(new SqlParameter("@ParentID", ParentID));
                        conn.Open();
                        viewHasRow = getLang.ExecuteReader();
                        // When SignContractSteps has rows, each row appends its ten flags to
                        // ViewedDocuments in order, so two rows give a list of 20 values while the
                        // ViewDocument1 to ViewDocument10 keys keep the last row's values.
                        if (viewHasRow.HasRows)
                        {
                            while (viewHasRow.Read())
                            {
                                // getInt is given a default of 0 for each flag, so a flag that
                                // cannot be read is stored as 0.
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument1", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument2", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument3", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument4", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument5", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument6", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument7", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument8", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument9", 0));
                                ViewedDocuments.Add(jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument10", 0));

                                itemInner["ViewDocument1"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument1", 0);
                                itemInner["ViewDocument2"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument2", 0);
                                itemInner["ViewDocument3"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument3", 0);
                                itemInner["ViewDocument4"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument4", 0);
                                itemInner["ViewDocument5"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument5", 0);
                                itemInner["ViewDocument6"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument6", 0);
                                itemInner["ViewDocument7"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument7", 0);
                                itemInner["ViewDocument8"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument8", 0);
                                itemInner["ViewDocument9"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument9", 0);
                                itemInner["ViewDocument10"] = jsonObj.jsonObj.getInt(viewHasRow, "ViewDocument10", 0);
                            }
                        }
                        else
                        {
                            // With no SignContractSteps row for the parent, all ten documents are
                            // treated as viewed: the list becomes ten 1 values and every
                            // ViewDocument key is set to 1.
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);
                            ViewedDocuments.Add(1);

                            itemInner["ViewDocument1"] = 1;
                            itemInner["ViewDocument2"] = 1;
                            itemInner["ViewDocument3"] = 1;
                            itemInner["ViewDocument4"] = 1;
                            itemInner["ViewDocument5"] = 1;
                            itemInner["ViewDocument6"] = 1;
                            itemInner["ViewDocument7"] = 1;
                            itemInner["ViewDocument8"] = 1;
                            itemInner["ViewDocument9"] = 1;
                            itemInner["ViewDocument10"] = 1;
                        }

                    }

                    // The list is attached even when no parent row was found, so the returned
                    // dictionary is never empty on the success path.
                    itemInner["ViewedDocuments"] = ViewedDocuments;
                }

            }
            catch (Exception e)
            {
                // Any failure discards the fields gathered so far and returns a dictionary whose
                // only key is exception, which callers have to check for instead of a thrown
                // error.
                itemInner = new Dictionary<string, object>();
                itemInner["exception"] = e.Message;
            }
            finally
            {
                // Both connection, command and reader sets are released here; those not yet
                // created are still null when an early step fails.
                Utils.disposeSQL(conn, getLang, viewHasRow);
                Utils.disposeSQL(connLang, cmd, rs);
            }

            return itemInner;
        }

        #endregion


        #region web_getParentInboxMessages

        /// <summary>
        /// Returns every inbox message for a parent as a list of dictionaries, one per row of
        /// GetParentInboxMessages, with the Date column reformatted for display.
        /// </summary>
        public Stream web_getParentInboxMessages(string Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }

            List<Object> items = new List<Object>();
            Dictionary<string, Object> item = null;
            SqlConnection conn = null;
            SqlDataReader rs = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> data = Utils.parseObject(Args);
                using (conn = Utils.getConnection(CONN_MAIN))
                {
                    conn.Open();
                    cmd = new SqlCommand("GetParentInboxMessages", conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A missing ParentID is sent as 0.
                    cmd.Parameters.Add(new SqlParameter("@ParentID", jsonObj.jsonObj.getInt(data, "ParentID", 0)));
                    // MessageID is always 0 here; the parsed string yields the integer 0.
                    cmd.Parameters.Add(new SqlParameter("@MessageID", Int32.Parse("0")));
                    // A CommandTimeout of 0 lets the procedure run without an ADO.NET time limit.
                    cmd.CommandTimeout = 0;
                    rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        string date = "";
                        item = new Dictionary<string, Object>();
                        // Every column is copied under its own name except Date, which is
                        // formatted separately below; if two columns share a name, the later one
                        // overwrites the earlier.
                        for (int i = 0; i < rs.FieldCount; i++)
                        {
                            if (rs.GetName(i).Equals("Date"))
                            {

                            }
                            else
                            {
                                item[rs.GetName(i)] = rs.GetValue(i);
                            }

                        }
                        // The date is converted with Utils.getAppDate, and a result of 01/01/1900
                        // is treated like no date: a row whose Date is empty or formats to
                        // 01/01/1900 gets an empty string.
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(rs, "Date", "")))
                        {
                            if (Utils.getAppDate(jsonObj.jsonObj.getString(rs, "Date", "")) != "01/01/1900")
                            {
                                date = Utils.getAppDate(jsonObj.jsonObj.getString(rs, "Date", ""));
                            }
                        }
                        // The Date key is set on every item, either to the formatted date or to an
                        // empty string.
                        item["Date"] = date;
                        items.Add(item);
                    }
                    rs.Close();
                    conn.Close();
                }

                // Result is the list of message dictionaries; a parent with no messages gets an
                // empty list rather than an error.
                response.Result = items;

            }
            catch (Exception e)
            {
                // This code string identifies inbox-loading failures in Utils.handleException.
                Utils.handleException(e, "1-prt-001005", response);
            }
            finally
            {
                Utils.disposeSQL(conn, cmd, rs);
            }



            return Utils.json(response);
        }
        #endregion
    }
}
