/*
 * These are authenticated endpoints that read and save student marks, sub-subject marks, subject
 * notes and foundation-stage grades. Each method first checks the session through
 * authentication.AuthenticateUser, then parses its JSON argument into a dictionary. It then opens
 * a CONN_MAIN connection and runs either a parameterized query or a stored procedure, and returns
 * a Response serialized by Utils.json. Any argument missing from the JSON falls back to the
 * default given to jsonObj.getInt or getString, which is 0 or an empty string here. The save
 * methods treat a scalar result below 1 as failure. Every method sends exceptions to
 * Utils.handleException with its own code and releases its SQL objects through Utils.disposeSQL in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Net.Mail;
using WCF.Service.jsonObj;

namespace WCF.Service {
    public partial class GreetingService : IGreetingService {

        /// <summary>
        /// Saves notes for one student and subject in two steps. It first looks up the matching
        /// StudentMarksMaster ID, then passes that ID with the notes and context fields to
        /// Web_Save_StudentSubjectNotes, and returns the new or affected ID.
        /// </summary>
        public Stream web_saveStudentSubjectNotes(string Arg) {
            Response r = new Response();

            // The session is checked before the argument is parsed or the database is touched. On
            // failure the response is filled by handleSessionError and returned at once.
            if(!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(r);
                return Utils.json( r );
            }

            // These are declared outside the try so the finally block can hand them to disposeSQL
            // whether or not the using block was reached.
            SqlConnection oConn = null;
            SqlDataReader oReader = null;
            SqlCommand oCommand = null;

            try {
                // The parsed dictionary feeds every parameter below. A key missing from the JSON
                // becomes 0 or an empty string through the getInt and getString defaults, not an
                // error.
                Dictionary<string, object> obj = Utils.parseObject(Arg);

                using(oConn = Utils.getConnection(CONN_MAIN)) {
                    oConn.Open();
                    // The outer ISNULL makes the scalar 0 when no master row matches the seven key
                    // fields, instead of NULL. For example, a student with no master row for this
                    // report, term and section yields 0, and 0 is then sent to the procedure as
                    // @ID. If more than one row matched, SQL Server would raise a subquery error,
                    // which lands in the catch block.
                    String strMasterIDSql = @"SELECT ISNULL((SELECT ISNULL(ID, 0) AS ID
                                                                      FROM StudentMarksMaster
                                                                      WHERE StudentID = @StudentID AND ReportID = @ReportID AND SchoolID=@SchoolID 
                                                                            AND TermID = @TermID AND ClassID = @ClassID AND SectionID = @SectionID
                                                                            AND KeyStageID=@KeyStageID),0)";

                    SqlCommand cmdMasterID = new SqlCommand(strMasterIDSql, oConn);
                    cmdMasterID.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(obj, "ReportID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(obj, "TermID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    cmdMasterID.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(obj, "KeyStageID", 0)));

                    // Because of the ISNULL wrapping, ExecuteScalar returns a number here rather
                    // than DBNull, so ToString and int.Parse receive a numeric string.
                    int nMasterID = int.Parse(cmdMasterID.ExecuteScalar().ToString());
                    Utils.writeToErrorLog("masterID ::  " + nMasterID, null);

                    // The master ID found above goes in as @ID, together with the same key fields
                    // used in the lookup. Keep both parameter sets consistent, or the lookup and
                    // the save will address different rows.
                    oCommand = new SqlCommand("Web_Save_StudentSubjectNotes", oConn);
                    oCommand.CommandType = CommandType.StoredProcedure;
                    oCommand.Parameters.Add(new SqlParameter("@ID", nMasterID));
                    oCommand.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentYear", jsonObj.jsonObj.getInt(obj, "CurrentYear", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(obj, "TermID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(obj, "ReportID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@IsFoundationStage", jsonObj.jsonObj.getInt(obj, "IsFoundationStage", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(obj, "KeyStageID", 0)));

                    // The JSON key is "Notes" but the procedure parameter is @Comment. A client
                    // must send "Notes" for the comment to arrive.
                    oCommand.Parameters.Add(new SqlParameter("@Comment", jsonObj.jsonObj.getString(obj, "Notes", "")));
                    oCommand.Parameters.Add(new SqlParameter("@PrincipalComment", jsonObj.jsonObj.getString(obj, "PrincipalComment", "")));
                    oCommand.Parameters.Add(new SqlParameter("@TutorComment", jsonObj.jsonObj.getString(obj, "TutorComment", "")));

                    oCommand.Parameters.Add(new SqlParameter("@IsTeacher", jsonObj.jsonObj.getInt(obj, "IsTeacher", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(obj, "TeacherID", 0)));

                    oCommand.Parameters.Add(new SqlParameter("@CategoryID", jsonObj.jsonObj.getInt(obj, "CategoryID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));

                    // The caller's identity comes from Utils.getCurrentUser. The computer name is
                    // always sent as an empty string.
                    oCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The procedure's single result is parsed as an int and tested against 1. A
                    // result of -3 gives Error = true, ErrorNumber = -3 and the text message. A
                    // result of 57 gives Result = 57.
                    int nID = int.Parse(oCommand.ExecuteScalar().ToString());
                    oConn.Close();
                    if(nID < 1) {
                        r.Error = true;
                        r.ErrorNumber = nID;
                        r.Result = "Could not save Student Marks";
                    }
                    else
                        r.Result = nID;
                }

            }
            catch(Exception ex) {
                // The fixed code passed to handleException identifies this endpoint in whatever
                // handleException records.
                Utils.handleException(ex, "1-stdkg-001090", r);
            }
            finally {
                // finally runs after the using block has already disposed the connection, and it
                // also runs on the early paths through the catch.
                Utils.disposeSQL(oConn, oCommand, oReader);
            }
            return Utils.json(r);
        }

        /// <summary>
        /// Returns foundation-stage grade rows for a school, class and term. Each row is reduced to
        /// a dictionary of selected columns, and the list is wrapped in the Response.
        /// </summary>
        public Stream web_getStudentKGGrades(string Args)
        {
            Response r = new Response();

            // This is the same session gate as the other endpoints. An unauthenticated call
            // returns before the argument is parsed.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            // The list starts empty, so a query with no rows still returns an empty list as Result
            // rather than null.
            List<Object> retMarks = new List<Object>();
            Dictionary<String, Object> oMarksDetails = null;

            SqlConnection oCON = null;
            SqlDataReader oDR = null;
            SqlCommand oCMD = null;

            try
            {

                Dictionary<string, object> obj = Utils.parseObject(Args);

                using (oCON = Utils.getConnection(CONN_MAIN))
                {
                    oCON.Open();
                    // The first SELECT returns marks only when SchoolID, ClassID and TermID match
                    // exactly. ReportID, StudentID and SectionID each act as a wildcard when 0 is
                    // passed: with @ReportID = 0, the test "@ReportID=0" is true for every row, so
                    // all reports are included. Only active, non-graduated rows with both
                    // MarkPublish and MarkClose equal to 1 qualify. The UNION adds one row for
                    // each Category with IsFoundationStage=1, carrying zeros and empty strings
                    // everywhere except CategoryID and the category names. Category names
                    // therefore appear only on those added rows, because the first SELECT sets
                    // them to ''. UNION also drops rows that are exact duplicates.
                    String strReport_Data = @"SELECT ISNULL(M.ID,0) AS ID,M.CurrentYear,ISNULL(M.StudentID,0) AS StudentID,M.StudentName,
	  	                            M.StudentFirstNameE+' '+M.StudentSecondNameE+' '+M.StudentGrandFatherE+' '+M.StudentFamilyNameE AS StudentEName,
                                    M.MarkPublish ,M.MarkClose,
		                            M.SchoolID,M.SchoolName,M.ClassID,M.ClassName,M.ClassNameE,M.AllMustbeRated,M.CategoryID,'' CategoryName,
                                    '' CategoryNameA,M.SectionID,M.SectionCode,M.SectionName,M.SectionNameE,
		                            M.QuestionID,M.QuestionOrderNo,M.Question,M.QuestionA,M.QuestionComment,M.MarkID,M.MarkAlias,M.MarksName,M.Value,
		                            M.MarkID2,M.Mark2Alias,M.Marks2Name,M.CategoryHideHeaders,M.KeyStageID,M.KeyStageName,
		                            M.SubjectID,M.SubjectName,M.SubjectNameA,M.ReportID,M.ReportName,M.ReportNameA,M.Religion,M.ReligionName,0 IsTutor, 
		                            '' Comment,0 TeacherID,'' TutorComment, M.IsGraduated	
		                            FROM web_vwStudentMarks AS M  
		                            WHERE M.SchoolID=@SchoolID AND M.ClassID=@ClassID AND (M.ReportID=@ReportID OR @ReportID=0) AND M.TermID=@TermID AND
		                            (M.StudentID=@StudentID OR @StudentID=0) AND (M.SectionID=@SectionID OR @SectionID=0) AND M.IsNotActive=0
		                            AND M.IsGraduated=0 AND M.MarkPublish =1 AND M.MarkClose=1
			                            UNION 
		                            SELECT 0 AS ID,'' CurrentYear, 0 AS StudentID,'' AS StudentName,'' AS StudentEName,0 AS MarkPublish ,0 AS MarkClose,
		                            0 AS SchoolID,'' AS SchoolName,0 AS ClassID,'' AS ClassName,'' AS ClassNameE,0 AS AllMustbeRated,
		                            ID AS CategoryID,Name AS CategoryName,NameA AS CategoryNameA,0 SectionID,0 AS SectionCode,'' AS SectionName,
                                    '' AS SectionNameE,0 AS QuestionID,'' AS QuestionOrderNo,'' AS Question,'' AS QuestionA,'' AS QuestionComment,
                                    0 AS MarkID,'' AS MarkAlias,'' AS MarksName,0 AS Value,0 MarkID2,'' Mark2Alias,'' Marks2Name,0 CategoryHideHeaders,0 KeyStageID,'' KeyStageName,
		                            0 SubjectID,'' SubjectName,'' SubjectNameA,0 ReportID,'' ReportName,'' ReportNameA,0 Religion,'' ReligionName,0 IsTutor, 
		                            '' Comment,0 TeacherID,'' TutorComment, 0 IsGraduated			
		                            FROM Category WHERE IsFoundationStage=1
		
		                            ORDER BY CategoryID,M.ReportID,M.StudentName  ASC";

                    // The query text is sent as a parameterized command. Every filter value
                    // travels as a SqlParameter, not as concatenated text.
                    oCMD = new SqlCommand(strReport_Data, oCON);
                    // This writes the requested SchoolID to the error log on every call.
                    Utils.writeToErrorLog("SchoolID :: "+ jsonObj.jsonObj.getInt(obj, "SchoolID", 0), null);

                    oCMD.Parameters.Add(new SqlParameter("@reportLanguage", jsonObj.jsonObj.getInt(obj, "Language", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    // Here the term comes from the JSON key "Term", whereas
                    // web_saveStudentSubjectNotes reads "TermID". Clients must use the key each
                    // endpoint expects.
                    oCMD.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(obj, "Term", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(obj, "ReportID", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@IsFoundationStage", jsonObj.jsonObj.getInt(obj, "IsFoundationStage", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(obj, "KeyStageID", 0)));
                    oCMD.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(obj, "StudentID", 0)));

                    // The reader is consumed forward-only. Every row, including each category row
                    // from the UNION, becomes its own dictionary in query order.
                    oDR = oCMD.ExecuteReader();
                    while (oDR.Read())
                    {
                        // A fresh dictionary is created for each row so that entries already added
                        // to retMarks are not overwritten.
                        oMarksDetails = new Dictionary<string, object>();
                        // Only a subset of the selected columns is copied out. Columns such as
                        // ClassName, QuestionID or Value are read by the query but not returned to
                        // the client.
                        oMarksDetails["ID"] = jsonObj.jsonObj.getInt(oDR, "ID", 0);
                        oMarksDetails["CurrentYear"] = jsonObj.jsonObj.getString(oDR, "CurrentYear", "");
                        oMarksDetails["StudentID"] = jsonObj.jsonObj.getInt(oDR, "StudentID", 0);
                        oMarksDetails["StudentName"] = jsonObj.jsonObj.getString(oDR, "StudentName", "");
                        oMarksDetails["StudentEName"] = jsonObj.jsonObj.getString(oDR, "StudentEName", "");
                        oMarksDetails["MarkPublish"] = jsonObj.jsonObj.getInt(oDR, "MarkPublish", 0);
                        oMarksDetails["MarkClose"] = jsonObj.jsonObj.getInt(oDR, "MarkClose", 0);
                        oMarksDetails["SchoolID"] = jsonObj.jsonObj.getInt(oDR, "SchoolID", 0);
                        oMarksDetails["CategoryName"] = jsonObj.jsonObj.getString(oDR, "CategoryName", "");
                        oMarksDetails["CategoryNameA"] = jsonObj.jsonObj.getString(oDR, "CategoryNameA", "");
                        oMarksDetails["SubjectID"] = jsonObj.jsonObj.getInt(oDR, "SubjectID", 0);
                        oMarksDetails["SubjectNameA"] = jsonObj.jsonObj.getString(oDR, "SubjectNameA", "");
                        oMarksDetails["SubjectName"] = jsonObj.jsonObj.getString(oDR, "SubjectName", "");
                        oMarksDetails["Question"] = jsonObj.jsonObj.getString(oDR, "Question", "");
                        oMarksDetails["MarkID"] = jsonObj.jsonObj.getInt(oDR, "MarkID", 0);
                        oMarksDetails["MarkAlias"] = jsonObj.jsonObj.getString(oDR, "MarkAlias", "");
                        oMarksDetails["MarksName"] = jsonObj.jsonObj.getString(oDR, "MarksName", "");
                        oMarksDetails["MarkID2"] = jsonObj.jsonObj.getInt(oDR, "MarkID2", 0);
                        // The output keys MarkAlias2 and MarksName2 differ from the column names
                        // Mark2Alias and Marks2Name. Clients see the dictionary keys, not the
                        // column names.
                        oMarksDetails["MarkAlias2"] = jsonObj.jsonObj.getString(oDR, "Mark2Alias", "");
                        oMarksDetails["MarksName2"] = jsonObj.jsonObj.getString(oDR, "Marks2Name", "");

                        retMarks.Add(oMarksDetails);
                    }
                    // The reader is closed before the connection; disposeSQL in finally receives
                    // both again.
                    oDR.Close();
                    oCON.Close();
                }

                // Result is assigned only after the whole reader has been consumed. An exception
                // part-way leaves Result to whatever handleException sets.
                r.Result = retMarks;

            }

            catch (Exception mEx)
            {
                // Failures in parsing, the query or row mapping all arrive here with this
                // endpoint's code.
                Utils.handleException(mEx, "1-stdkg-001092", r);
            }
            finally
            {
                Utils.disposeSQL(oCON, oCMD, oDR);
            }

            return Utils.json(r);

        }

        /// <summary>
        /// Returns the sub-subject mark breakdown for one student mark and section subject from
        /// web_Get_StdMarksDetails. Each row carries four mark slots, and each slot has a value, a
        /// total and a close flag.
        /// </summary>
        public Stream web_getMarksDetails(String Arg) {
            Response r = new Response();

            if(!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            // The argument is parsed here, before the try block, unlike the save methods, which
            // parse inside it.
            Dictionary<String, Object> obj = Utils.parseObject(Arg);
            SqlCommand oCmd = null;
            List<Object> subDetails = new List<Object>();
            Dictionary<string, Object> record = null;

            SqlConnection oConn = null;
            SqlDataReader oReader = null;

            try {
                using(oConn = Utils.getConnection( CONN_MAIN )) {
                    oConn.Open();

                    oCmd = new SqlCommand( "web_Get_StdMarksDetails", oConn );
                    oCmd.CommandType = CommandType.StoredProcedure;
                    // Both selectors default to 0 when absent from the JSON. What the procedure
                    // returns for 0 is decided in the database, not here.
                    oCmd.Parameters.Add( new SqlParameter( "@StdMarkID", jsonObj.jsonObj.getInt( obj, "StdMarkID", 0 ) ) );
                    oCmd.Parameters.Add( new SqlParameter( "@SectionSubjectID", jsonObj.jsonObj.getInt( obj, "SectionSubjectID", 0 ) ) );
                    // The current user is passed to the procedure alongside the two IDs.
                    oCmd.Parameters.Add( new SqlParameter( "@UserID ", Utils.getCurrentUser() ) );
                    oReader = oCmd.ExecuteReader();

                    // There is one dictionary per returned row, so the result list holds as many
                    // entries as the procedure returned rows, possibly zero.
                    while(oReader.Read()) {
                        record = new Dictionary<string, object>();
                        record["ID"] = jsonObj.jsonObj.getInt(oReader, "ID", 0);
                        record["SubSubjectID"] = jsonObj.jsonObj.getInt(oReader, "SubSubjectID", 0);
                        record["SubSubjectCode"] = jsonObj.jsonObj.getString(oReader, "SubSubjectCode", "");
                        record["SubSubjectAName"] = jsonObj.jsonObj.getString(oReader, "SubSubjectAName", "");
                        record["SubSubjectEName"] = jsonObj.jsonObj.getString(oReader, "SubSubjectEName", "");
                        // Marks and totals are read with getFloat and the close flags with getInt,
                        // each with 0 as the supplied default. The client receives the close flags
                        // as numbers.
                        record["Mark1"] = jsonObj.jsonObj.getFloat(oReader, "Mark1", 0);
                        record["Mark1Total"] = jsonObj.jsonObj.getFloat(oReader, "Mark1Total", 0);
                        record["Mark1Close"] = jsonObj.jsonObj.getInt(oReader, "Mark1Close", 0);
                        record["Mark2"] = jsonObj.jsonObj.getFloat(oReader, "Mark2", 0);
                        record["Mark2Total"] = jsonObj.jsonObj.getFloat(oReader, "Mark2Total", 0);
                        record["Mark2Close"] = jsonObj.jsonObj.getInt(oReader, "Mark2Close", 0);
                        record["Mark3"] = jsonObj.jsonObj.getFloat(oReader, "Mark3", 0);
                        record["Mark3Total"] = jsonObj.jsonObj.getFloat(oReader, "Mark3Total", 0);
                        record["Mark3Close"] = jsonObj.jsonObj.getInt(oReader, "Mark3Close", 0);
                        record["Mark4"] = jsonObj.jsonObj.getFloat(oReader, "Mark4", 0);
                        record["Mark4Total"] = jsonObj.jsonObj.getFloat(oReader, "Mark4Total", 0);
                        record["Mark4Close"] = jsonObj.jsonObj.getInt(oReader, "Mark4Close", 0);
                        subDetails.Add(record);
                    }

                    oReader.Close();
                    oConn.Close();
                }

                // The list is assigned even when empty, so callers can rely on an array in Result
                // after a successful call.
                r.Result = subDetails;

            }
            catch(Exception ex) {
                // This code is also used by web_getSubMarksDetails, so those two endpoints share
                // an identifier in handleException.
                Utils.handleException(ex, "2-sis-10002", r);
            }
            finally {
                Utils.disposeSQL(oConn, oCmd, oReader);
            }

            return Utils.json(r);

        }

        /// <summary>
        /// Saves a batch of student marks for one subject, term and section. The mark details and
        /// the deleted items are passed as two strings to Save_Std_Marks, and its scalar result is
        /// returned.
        /// </summary>
        public Stream web_saveStdMarks(string Arg) {
            Response r = new Response();

            if(!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            SqlConnection oConn = null;
            SqlDataReader oReader = null;
            SqlCommand oCommand = null;

            try {
                // Parsing happens inside the try, so malformed input is reported through
                // handleException rather than escaping the method.
                Dictionary<string, object> obj = Utils.parseObject(Arg);

                using(oConn = Utils.getConnection(CONN_MAIN)) {

                    // The command is built on a connection that is not yet open. Opening is
                    // deferred until every parameter has been added.
                    oCommand = new SqlCommand("Save_Std_Marks", oConn);
                    oCommand.CommandType = CommandType.StoredProcedure;
                    oCommand.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(obj, "Term", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(obj, "TermYear", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    // The JSON key is "StrDetails", but the parameter is @StdDetails. Both the
                    // detail and deleted-item strings are forwarded exactly as received, with no
                    // parsing in this method.
                    oCommand.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(obj, "StrDetails", "")));
                    oCommand.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(obj, "DeletedItems", "")));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    // The connection is opened immediately before execution and closed right
                    // after, inside the using block.
                    oConn.Open();
                    // The scalar result is parsed as an int. Values below 1 mark the response as
                    // an error and carry the value in ErrorNumber; positive values become the
                    // Result. For example, 0 yields Error = true and ErrorNumber = 0.
                    int nID = int.Parse(oCommand.ExecuteScalar().ToString());
                    oConn.Close();
                    if (nID < 1)
                    {
                        r.Error = true;
                        r.ErrorNumber = nID;
                        r.Result = "Could not save Template";
                    }
                    else
                        r.Result = nID;
                }

            }
            catch (Exception mEx)
            {
                // This code is shared with web_saveStdSubMarks.
                Utils.handleException(mEx, "2-sis-10000", r);
            }
            finally
            {
                Utils.disposeSQL(oConn, oCommand, oReader);
            }
            return Utils.json(r);

        }

        /// <summary>
        /// This sends the same ten parameters as web_saveStdMarks, but to Web_Save_Std_SubMarks. It
        /// applies the same below-1 failure rule and the same failure message.
        /// </summary>
        public Stream web_saveStdSubMarks(string Arg) {
            Response r = new Response();

            if(!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            SqlConnection oConn = null;
            SqlDataReader oReader = null;
            SqlCommand oCommand = null;

            try {
                Dictionary<string, object> obj = Utils.parseObject(Arg);

                using(oConn = Utils.getConnection(CONN_MAIN)) {

                    // Only the procedure name differs from web_saveStdMarks. A parameter change
                    // made to one method's list needs checking against the other procedure's
                    // signature.
                    oCommand = new SqlCommand("Web_Save_Std_SubMarks", oConn);
                    oCommand.CommandType = CommandType.StoredProcedure;
                    oCommand.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(obj, "Term", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(obj, "TermYear", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    oCommand.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    // The detail string is read from "StrDetails" and the deleted-items string
                    // from "DeletedItems". Both default to an empty string when absent.
                    oCommand.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(obj, "StrDetails", "")));
                    oCommand.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(obj, "DeletedItems", "")));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    oCommand.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    oConn.Open();
                    // A value below 1 is reported as an error number, and anything of 1 or more is
                    // returned as the saved ID.
                    int nID = int.Parse(oCommand.ExecuteScalar().ToString());
                    oConn.Close();
                    if(nID < 1) {
                        r.Error = true;
                        r.ErrorNumber = nID;
                        r.Result = "Could not save Template";
                    }
                    else
                        r.Result = nID;
                }

            }
            catch(Exception mEx) {
                Utils.handleException(mEx, "2-sis-10000", r);
            }
            finally {
                Utils.disposeSQL(oConn, oCommand, oReader);
            }
            return Utils.json(r);

        }

        /// <summary>
        /// Lists students with their mark, total and close flag for one sub-subject of a class
        /// section. It is filtered by the exam, term, gender and religion values sent by the
        /// client, through web_Get_StudentsSubMarksDetails.
        /// </summary>
        public Stream web_getSubMarksDetails(String Arg) {
            Response r = new Response();

            if(!authentication.AuthenticateUser("")) {
                Utils.handleSessionError(r);
                return Utils.json(r);
            }

            // As in web_getMarksDetails, parsing occurs before the try block.
            Dictionary<String, Object> obj = Utils.parseObject(Arg);
            SqlCommand oCmd = null;
            List<Object> subDetails = new List<Object>();
            Dictionary<string, Object> record = null;

            SqlConnection oConn = null;
            SqlDataReader oReader = null;

            try {
                using(oConn = Utils.getConnection( CONN_MAIN )) {
                    oConn.Open();

                    oCmd = new SqlCommand( "web_Get_StudentsSubMarksDetails", oConn );
                    oCmd.CommandType = CommandType.StoredProcedure;
                    // Every filter defaults to 0 when its key is missing. How the procedure treats
                    // 0 for each filter is determined in the database.
                    oCmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(obj, "SchoolID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(obj, "ClassID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(obj, "SectionID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(obj, "SubjectID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(obj, "SubSubjectID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(obj, "GenderID", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(obj, "ReligionID", 0)));
                    // The term is read from the JSON key "Term" and sent as @TermID.
                    oCmd.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(obj, "Term", 0)));
                    oCmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(obj, "ExamID", 0)));
                    // ExamDate is forwarded as the raw string, empty when absent. No date parsing
                    // or validation happens in this method.
                    oCmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(obj, "ExamDate", "" )));
                    oCmd.Parameters.Add(new SqlParameter("@UserID ", Utils.getCurrentUser()));
                    oCmd.Parameters.Add(new SqlParameter("@CurrentComputer ", ""));

                    // The reader is walked once, and each row yields one student entry.
                    oReader = oCmd.ExecuteReader();

                    while(oReader.Read()) {
                        record = new Dictionary<string, object>();
                        record["ID"] = jsonObj.jsonObj.getInt(oReader, "ID", 0);
                        record["StudentID"] = jsonObj.jsonObj.getInt(oReader, "StudentID", 0);
                        record["StudentCode"] = jsonObj.jsonObj.getString(oReader, "StudentCode", "");
                        record["StudentName"] = jsonObj.jsonObj.getString(oReader, "StudentName", "");
                        record["StudentEName"] = jsonObj.jsonObj.getString(oReader, "StudentEName", "");
                        record["Mark"] = jsonObj.jsonObj.getFloat(oReader, "Mark", 0);
                        record["MarkTotal"] = jsonObj.jsonObj.getFloat(oReader, "MarkTotal", 0);
                        // Here the close flag is read with getBool and returned as true or false.
                        // web_getMarksDetails returns its close flags as integers, so clients must
                        // handle both shapes.
                        record["MarkClose"] = jsonObj.jsonObj.getBool(oReader, "MarkClose", false);
                        subDetails.Add(record);
                    }

                    oReader.Close();
                    oConn.Close();
                }

                // The list is assigned even when no student matched, so Result is an empty array
                // rather than null.
                r.Result = subDetails;

            }
            catch(Exception ex) {
                // This uses the same code as web_getMarksDetails, so the code alone does not tell
                // these two endpoints apart.
                Utils.handleException(ex, "2-sis-10002", r);
            }
            finally {
                // disposeSQL receives the command and reader created above together with the
                // connection, after the using block has closed it.
                Utils.disposeSQL(oConn, oCmd, oReader);
            }

            return Utils.json(r);

        }
    }
}
