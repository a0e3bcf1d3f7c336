/*
 * Parent-facing JSON web endpoints for a family's children: club registration approvals, a
 * parent's approval flag, grades and sub-grades, child and parent profiles, and absence reports.
 * Each public method follows the same path. It checks the session, parses the JSON `Args` string
 * into a dictionary, and opens a connection on `CONN_MAIN`. It then runs a stored procedure or
 * parameterized SQL and copies each row into a dictionary, which it places in a `Response`.
 * `Utils.json` turns that `Response` into the returned stream. Failures go to
 * `Utils.handleException` with an endpoint code, and `Utils.disposeSQL` releases whatever was
 * opened. `getMarkCharacter` is the only shared helper shown and turns normalized marks into
 * letter grades for `web_getStudentGrades`.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.IO;
using System.Web;
using OfficeOpenXml;
using System.Data.SqlClient;
using OfficeOpenXml.Style;
using WCF.Service.jsonObj;
using System.Data;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using GemBox.Document;
using GemBox.Pdf;
using System.Data.SqlTypes;
using NullValueHandling = Newtonsoft.Json.NullValueHandling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {

        /// <summary>
        /// Lists club activities awaiting a parent's registration approval for the father given in
        /// `Args`, limited to the current school year from system parameters. It returns a list of
        /// flat dictionaries, one per row produced by the stored procedure.
        /// </summary>
        public Stream web_studentsParent_getRegistrationApproval(string Args)
        {
            Response _Ret = new Response();


            // The session check runs before `Args` is parsed or any connection is opened. A failed
            // check returns the session error right away, with no database work.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }


            List<object> _Items = new List<object>();
            Dictionary<string, object> _Item = null;


            SqlConnection _Con = null;


            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                // `Args` is parsed inside the try, so malformed JSON is reported through
                // `handleException` rather than escaping the endpoint.
                Dictionary<string, object> _Data = Utils.parseObject(Args);

                using (_Con = Utils.getConnection(CONN_MAIN))
                {
                    _Con.Open();

                    // The year filter comes from system parameters, not from the caller, so a
                    // client cannot ask for another year's activities. A missing `CurrentYear`
                    // falls back to 0.
                    Dictionary<string, object> sysPara = SystemParameters.GetInstance().GetSystemParameters();

                    _Comm = new SqlCommand("Get_StudentParent_RegistrationClubsApproval", _Con);
                    _Comm.CommandType = CommandType.StoredProcedure;
                    // A missing `FatherID` key becomes 0 rather than failing, so the procedure
                    // still runs and simply receives 0.
                    _Comm.Parameters.Add(new SqlParameter("@FatherID", jsonObj.jsonObj.getInt(_Data, "FatherID", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@Year", jsonObj.jsonObj.getInt(sysPara, "CurrentYear", 0)));

                    _dr = _Comm.ExecuteReader();

                    while (_dr.Read())
                    {
                        _Item = new Dictionary<string, object>();
                        // The activity key is published as `ID` rather than `ActivityID`. Clients
                        // and the approval endpoints below must map it back to `ActivityID`.
                        _Item["ID"] = jsonObj.jsonObj.getInt(_dr, "ActivityID", 0);

                        _Item["Code"] = jsonObj.jsonObj.getString(_dr, "ActivityCode", "");
                        _Item["Name"] = jsonObj.jsonObj.getString(_dr, "ActivityName", "");
                        _Item["EName"] = jsonObj.jsonObj.getString(_dr, "ActivityEName", "");
                        // Dates go through `Utils.getAppDate` for the client's date format. The
                        // `01/01/1900` fallback gives it a parseable string when `getString` has
                        // no value to supply.
                        _Item["ActivityDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(_dr, "ActivityDate", "01/01/1900"));
                        _Item["Semester"] = jsonObj.jsonObj.getInt(_dr, "Semester", 0);
                        _Item["ActivityTypeID"] = jsonObj.jsonObj.getInt(_dr, "ActivityTypeID", 0);
                        _Item["ActivityTypeCode"] = jsonObj.jsonObj.getString(_dr, "ActivityTypeCode", "");
                        _Item["ActivityTypeName"] = jsonObj.jsonObj.getString(_dr, "ActivityTypeName", "");
                        _Item["ActivitySubTypeID"] = jsonObj.jsonObj.getInt(_dr, "ActivitySubTypeID", 0);
                        _Item["ActivitySubTypeCode"] = jsonObj.jsonObj.getString(_dr, "ActivitySubTypeCode", "");
                        _Item["ActivitySubTypeName"] = jsonObj.jsonObj.getString(_dr, "ActivitySubTypeName", "");
                        _Item["Amount"] = jsonObj.jsonObj.getFloat(_dr, "Amount", 0);
                        _Item["Period"] = jsonObj.jsonObj.getFloat(_dr, "Period", 0);
                        _Item["ToActivityDate"] = Utils.getAppDate(jsonObj.jsonObj.getString(_dr, "ToActivityDate", "01/01/1900"));
                        _Item["FromTime"] = jsonObj.jsonObj.getString(_dr, "FromTime", "");
                        _Item["ToTime"] = jsonObj.jsonObj.getString(_dr, "ToTime", "");
                        _Item["Place"] = jsonObj.jsonObj.getString(_dr, "Place", "");
                        _Item["Lecturer"] = jsonObj.jsonObj.getString(_dr, "Lecturer", "");
                        _Item["NoOfParticipant"] = jsonObj.jsonObj.getInt(_dr, "NoOfParticipant", 0);
                        _Item["Posted"] = jsonObj.jsonObj.getBool(_dr, "Posted", false);
                        _Item["CanRegister"] = jsonObj.jsonObj.getBool(_dr, "CanRegister", false);
                        _Item["ActivityStatusText"] = jsonObj.jsonObj.getString(_dr, "ActivityStatusText", "");
                        _Item["NoOfRegistered"] = jsonObj.jsonObj.getInt(_dr, "NoOfRegistered", 0);
                        _Item["RemainingQty"] = jsonObj.jsonObj.getInt(_dr, "RemainingQty", 0);
                        _Item["IsRegistered"] = jsonObj.jsonObj.getBool(_dr, "IsRegistered", false);
                        _Item["Description"] = jsonObj.jsonObj.getString(_dr, "Description", "");
                        _Item["PracticeDays"] = jsonObj.jsonObj.getInt(_dr, "PracticeDays", 0);
                        _Item["PracticeDaysText"] = jsonObj.jsonObj.getString(_dr, "PracticeDaysText", "");

                        // Rows carry the student as well as the activity, so a father with several
                        // children can get the same activity once per child.
                        _Item["StudentID"] = jsonObj.jsonObj.getInt(_dr, "StudentID", 0);
                        _Item["StudentName"] = jsonObj.jsonObj.getString(_dr, "StudentName", "");
                        _Item["Approved"] = jsonObj.jsonObj.getBool(_dr, "Approved", false);
                        _Item["ApprovedText"] = jsonObj.jsonObj.getString(_dr, "ApprovedText", "");
                        _Item["Closed"] = jsonObj.jsonObj.getBool(_dr, "Closed", false);

                        _Items.Add(_Item);
                    }

                    // The reader is closed before the connection so the connection is not closed
                    // under an open reader. The `using` block and the `finally` call still release
                    // both if an exception skips these lines.
                    _dr.Close();
                    _Con.Close();
                }

                // `Result` is set only after every row has been read. An exception mid-read leaves
                // `Result` to `handleException` instead of returning a partial list.
                _Ret.Result = _Items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001006", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Sets the parent-approval flag to 1 on the temporary registration row that matches the
        /// given activity and student.
        /// </summary>
        public Stream web_approvalInClub(string Args)
        {
            Response _Ret = new Response();


            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }

            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                Dictionary<string, object> _Data = Utils.parseObject(Args);



                using (_Con = Utils.getConnection(CONN_MAIN))
                {
                    _Con.Open();

                    // The update touches only `StudentActivityDetailsTemp`. The change is keyed on
                    // both `ActivityID` and `StudentID`, so one student's registration in one
                    // activity changes.
                    _Comm = new SqlCommand("Update StudentActivityDetailsTemp set ParentsApprove=1 " +
                        "Where ActivityID = @ActivityID AND StudentID=@StudentID", _Con);

                    // Missing keys default to 0. The update then matches only rows whose IDs are
                    // 0.
                    _Comm.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(_Data, "ActivityID", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(_Data, "StudentID", 0)));


                    // `ExecuteNonQuery` returns the number of rows the WHERE clause matched. SQL
                    // Server counts a matched row even when `ParentsApprove` already held 1, so
                    // approving twice still succeeds.
                    int returnValue = _Comm.ExecuteNonQuery();

                    // Zero matched rows means no registration exists for that activity and
                    // student. The count, 0 in that case, is reported as `ErrorNumber` along with
                    // a message.
                    if (returnValue < 1)
                    {
                        _Ret.Error = true;
                        _Ret.ErrorNumber = returnValue;
                        _Ret.Result = "Could not Approve Student";
                    }
                    else
                    {
                        // On success the client receives a plain `true` rather than the row count.
                        _Ret.Result = true;
                        Dictionary<string, object> sysPara = SystemParameters.GetInstance().GetSystemParameters();
                    }

                    _Con.Close();
                }

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-adm-001004", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Mirror of `web_approvalInClub` that clears the parent-approval flag to 0 on the same
        /// activity and student row.
        /// </summary>
        public Stream web_unApprovalInClub(string Args)
        {
            Response _Ret = new Response();


            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }

            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                Dictionary<string, object> _Data = Utils.parseObject(Args);



                using (_Con = Utils.getConnection(CONN_MAIN))
                {
                    _Con.Open();

                    // This uses the same WHERE clause as the approval update, so approve and
                    // unapprove always act on the same row for a given pair of IDs.
                    _Comm = new SqlCommand("Update StudentActivityDetailsTemp set ParentsApprove=0 " +
                        " Where ActivityID = @ActivityID AND StudentID=@StudentID", _Con);

                    _Comm.Parameters.Add(new SqlParameter("@ActivityID", jsonObj.jsonObj.getInt(_Data, "ActivityID", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(_Data, "StudentID", 0)));


                    // Withdrawing approval from a row that is already 0 still counts as one
                    // matched row and reports success.
                    int returnValue = _Comm.ExecuteNonQuery();

                    // Only a missing registration row yields the error. `ErrorNumber` then carries
                    // the row count of 0.
                    if (returnValue < 1)
                    {
                        _Ret.Error = true;
                        _Ret.ErrorNumber = returnValue;
                        _Ret.Result = "Could not unApprove Student";
                    }
                    else
                    {
                        _Ret.Result = true;
                    }

                    _Con.Close();
                }

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-adm-001004", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Converts a mark already scaled to a 0–100 range into a letter. The `isNumericMark` flag
        /// picks one of two scales, and negative marks, used as the "no mark" marker, return an
        /// empty string.
        /// </summary>
        private string getMarkCharacter(float mark, bool isNumericMark)
        {

            // The true branch uses five bands of 10 points. For example, 87 gives "B", 50 gives
            // "E" and 49.9 gives "F".
            if (isNumericMark)
            {
                if (mark >= 90) { return "A"; }
                if (mark >= 80) { return "B"; }
                if (mark >= 70) { return "C"; }
                if (mark >= 60) { return "D"; }
                if (mark >= 50) { return "E"; }
                // The negative test comes after the band tests on purpose. Only values below 50
                // reach it, and the -1 "no mark" value returns "" instead of "F", while 0 up to
                // 49.9 still gives "F".
                if (mark < 0) { return ""; }
                return "F";
            }
            else
            {
                // The false branch uses 5-point bands with plus grades. For example, 87 gives
                // "B+", 84 gives "B", 95 gives "A+" and -1 gives "".
                if (mark >= 95) { return "A+"; }
                if (mark >= 90) { return "A"; }
                if (mark >= 85) { return "B+"; }
                if (mark >= 80) { return "B"; }
                if (mark >= 75) { return "C+"; }
                if (mark >= 70) { return "C"; }
                if (mark >= 65) { return "D+"; }
                if (mark >= 60) { return "D"; }
                if (mark >= 55) { return "E+"; }
                if (mark >= 50) { return "E"; }
                if (mark < 0) { return ""; }
                return "F";
            }
        }

        /// <summary>
        /// Returns one child's profile by passing the requested `StudentID` to `getStudentProfile`.
        /// This method opens no connection of its own.
        /// </summary>
        public Stream web_getChildProfile(string Args)
        {

            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            Response _Ret = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }


            try
            {
                Dictionary<string, object> dicArgs = Utils.parseObject(Args);
                // The ID is kept as a string, defaulting to "0", because `getStudentProfile` takes
                // it in that form.
                string strID = jsonObj.jsonObj.getString(dicArgs, "StudentID", "0");

                // Any exception thrown by `getStudentProfile` reaches the catch below and is
                // reported with this endpoint's code.
                _Ret.Result = getStudentProfile(strID);

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001003", _Ret);
            }
            finally
            {
                // The three SQL locals are never assigned in this method, so `disposeSQL` receives
                // nulls here.
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Returns one row per subject for a student and term, with each of up to eight mark
        /// columns rendered as a letter grade or as a "mark / maximum" string. The subject's
        /// `IsNumericMark` and `MarkType` values decide which form is used. Missing marks become
        /// empty strings.
        /// </summary>
        public Stream web_getStudentGrades(string Args)
        {
            Response _Ret = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }



            List<object> _Items = new List<object>();
            Dictionary<string, object> _Item = null;


            SqlConnection _Con = null;


            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                Dictionary<string, object> _Data = Utils.parseObject(Args);

                using (_Con = Utils.getConnection(CONN_MAIN))
                {
                    _Con.Open();

                    // The query reads only the published-marks view and keeps active,
                    // non-graduated rows with `WhichYear` other than 2 and at least one of the
                    // three `Ikaf` flags at 0. `ISNULL(MarkN, -1)` turns missing marks into -1 so
                    // later code can tell them apart from a real 0. `ISNULL(MarkNPer, 1)` makes
                    // the weight neutral. The `Average` column is the plain sum of the eight marks
                    // with nulls counted as 0, and rows come back in `OrderNo` order.
                    string query = "Select distinct StudentID, SubjectID, StudentName, SubjectAName, ISNULL(Mark1, -1) Mark1, Mark1_Participate, ISNULL(Mark2, -1) Mark2, Mark2_Participate,\r\n" +
                                "                            ISNULL(Mark3, -1) Mark3, Mark3_Participate, ISNULL(Mark4, -1) Mark4, Mark4_Participate, ISNULL(Mark5, -1) Mark5, Mark5_Participate, ISNULL(Mark6, -1) Mark6, Mark6_Participate, ISNULL(Mark7, -1) Mark7, SubjectEName,\r\n" +
                                "                            Mark7_Participate, ISNULL(Mark8, -1) Mark8, Mark8_Participate, Mark8_Percent,Included,ID,SchoolID,ClassID,SectionID,Term,Minimum,Maximum,\r\n"+
                                "                            ISNULL(Mark1Per,1) AS Mark1Per,ISNULL(Mark2Per,1) AS Mark2Per,ISNULL(Mark3Per,1) AS Mark3Per,ISNULL(Mark4Per,1) AS Mark4Per,\r\n"+
                                "                            ISNULL(Mark5Per,1) AS Mark5Per,ISNULL(Mark6Per,1) AS Mark6Per,ISNULL(Mark7Per,1) AS Mark7Per,ISNULL(Mark8Per,1) AS Mark8Per,\r\n"+
                                "                            (ISNULL(Mark1,0) + ISNULL(Mark2,0) + ISNULL(Mark3,0) + ISNULL(Mark4,0) + ISNULL(Mark5,0) + ISNULL(Mark6,0) + ISNULL(Mark7,0) + ISNULL(Mark8,0)) AS Average, MorCh AS MarkType, ISNULL(IsNumericMark, 0) IsNumericMark,OrderNo\r\n"+
                                "                            from web_vwStdMarks_Published\r\n"+
                                "                            Where StudentID=@StudentID and Term = @Term and IsNotActive = 0 and (IkafFirst= 0 or IkafSecond= 0 or IkafThird= 0 )\r\n"+
                                "                            and WhichYear <> 2 and IsGraduated = 0 Order by OrderNo asc";



                    _Comm = new SqlCommand(query, _Con);

                    // Both filters default to 0 when absent from `Args`.
                    _Comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(_Data, "StudentID", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(_Data , "Term" , 0)));


                    _dr = _Comm.ExecuteReader();

                    while (_dr.Read())
                    {
                        _Item = new Dictionary<string, object>();
                        _Item["SubjectID"] = jsonObj.jsonObj.getInt(_dr, "SubjectID", 0);
                        _Item["SubjectAName"] = jsonObj.jsonObj.getString(_dr, "SubjectAName", "");
                        _Item["SubjectEName"] = jsonObj.jsonObj.getString(_dr, "SubjectEName", "");
                        // Marks are read as strings and parsed. Because the SQL already replaced
                        // nulls with -1, a missing mark arrives as -1.0 here.
                        float mark1 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark1", "-1"));
                        float mark2 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark2", "-1"));
                        float mark3 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark3", "-1"));
                        float mark4 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark4", "-1"));
                        float mark5 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark5", "-1"));
                        float mark6 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark6", "-1"));
                        float mark7 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark7", "-1"));
                        float mark8 = float.Parse(jsonObj.jsonObj.getString(_dr, "Mark8", "-1"));
                        // The weights are read with the indexer, not a default-taking helper. This
                        // relies on the `ISNULL(..., 1)` in the query so that a database null
                        // never reaches `float.Parse`.
                        float mark1Percentage = float.Parse(_dr["Mark1Per"].ToString());
                        float mark2Percentage = float.Parse(_dr["Mark2Per"].ToString());
                        float mark3Percentage = float.Parse(_dr["Mark3Per"].ToString());
                        float mark4Percentage = float.Parse(_dr["Mark4Per"].ToString());
                        float mark5Percentage = float.Parse(_dr["Mark5Per"].ToString());
                        float mark6Percentage = float.Parse(_dr["Mark6Per"].ToString());
                        float mark7Percentage = float.Parse(_dr["Mark7Per"].ToString());
                        float mark8Percentage = float.Parse(_dr["Mark8Per"].ToString());

                        // Three rendering paths follow. If `IsNumericMark` is set and `MarkType`
                        // is "1", the mark is scaled and graded on the five-band scale. If
                        // `IsNumericMark` is set with another `MarkType`, it is shown as raw text.
                        // Otherwise the mark is scaled and graded on the ten-band plus scale.
                        if (jsonObj.jsonObj.getBool(_dr, "IsNumericMark", false))
                        {
                            // `MarkType` is the view's `MorCh` column, compared as text, so only
                            // the exact string "1" selects letter grading here.
                            if ((_dr["MarkType"].ToString()).Equals("1"))
                            {
                                // `mark / (per * 100) * 100` equals `mark / per`, which rescales a
                                // weighted mark to a 0–100 range. For example, mark 18 with weight
                                // 0.2 gives 90, which grades "A". The `>= 0` guard leaves the -1
                                // marker untouched so it still maps to "".
                                if (mark1 >= 0) { mark1 = mark1 / (mark1Percentage * 100) * 100; }
                                if (mark2 >= 0) { mark2 = mark2 / (mark2Percentage * 100) * 100; }
                                if (mark3 >= 0) { mark3 = mark3 / (mark3Percentage * 100) * 100; }
                                if (mark4 >= 0) { mark4 = mark4 / (mark4Percentage * 100) * 100; }
                                if (mark5 >= 0) { mark5 = mark5 / (mark5Percentage * 100) * 100; }
                                if (mark6 >= 0) { mark6 = mark6 / (mark6Percentage * 100) * 100; }
                                if (mark7 >= 0) { mark7 = mark7 / (mark7Percentage * 100) * 100; }
                                if (mark8 >= 0) { mark8 = mark8 / (mark8Percentage * 100) * 100; }
                                _Item["Mark1"] = getMarkCharacter(mark1, true);
                                _Item["Mark2"] = getMarkCharacter(mark2, true);
                                _Item["Mark3"] = getMarkCharacter(mark3, true);
                                _Item["Mark4"] = getMarkCharacter(mark4, true);
                                _Item["Mark5"] = getMarkCharacter(mark5, true);
                                _Item["Mark6"] = getMarkCharacter(mark6, true);
                                _Item["Mark7"] = getMarkCharacter(mark7, true);
                                _Item["Mark8"] = getMarkCharacter(mark8, true);
                            }
                            else
                            {
                                // Raw display: the mark with one decimal over the column's share
                                // of the subject maximum. For example, mark 42.5 with weight 0.5
                                // and `Maximum` 100 gives "42.5 / 50". A -1 marker yields "".
                                _Item["Mark1"] = mark1 < 0 ? "" : (mark1.ToString("0.0") + " / " + (mark1Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark2"] = mark2 < 0 ? "" : (mark2.ToString("0.0") + " / " + (mark2Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark3"] = mark3 < 0 ? "" : (mark3.ToString("0.0") + " / " + (mark3Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark4"] = mark4 < 0 ? "" : (mark4.ToString("0.0") + " / " + (mark4Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark5"] = mark5 < 0 ? "" : (mark5.ToString("0.0") + " / " + (mark5Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark6"] = mark6 < 0 ? "" : (mark6.ToString("0.0") + " / " + (mark6Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark7"] = mark7 < 0 ? "" : (mark7.ToString("0.0") + " / " + (mark7Percentage * float.Parse(_dr["Maximum"].ToString())));
                                _Item["Mark8"] = mark8 < 0 ? "" : (mark8.ToString("0.0") + " / " + (mark8Percentage * float.Parse(_dr["Maximum"].ToString())));
                            }
                        } else
                        {
                            // This uses the same rescaling as the letter path above but feeds the
                            // ten-band plus scale in `getMarkCharacter(..., false)`.
                            if (mark1 >= 0) { mark1 = mark1 / (mark1Percentage * 100) * 100; }
                            if (mark2 >= 0) { mark2 = mark2 / (mark2Percentage * 100) * 100; }
                            if (mark3 >= 0) { mark3 = mark3 / (mark3Percentage * 100) * 100; }
                            if (mark4 >= 0) { mark4 = mark4 / (mark4Percentage * 100) * 100; }
                            if (mark5 >= 0) { mark5 = mark5 / (mark5Percentage * 100) * 100; }
                            if (mark6 >= 0) { mark6 = mark6 / (mark6Percentage * 100) * 100; }
                            if (mark7 >= 0) { mark7 = mark7 / (mark7Percentage * 100) * 100; }
                            if (mark8 >= 0) { mark8 = mark8 / (mark8Percentage * 100) * 100; }
                            _Item["Mark1"] = getMarkCharacter(mark1, false);
                            _Item["Mark2"] = getMarkCharacter(mark2, false);
                            _Item["Mark3"] = getMarkCharacter(mark3, false);
                            _Item["Mark4"] = getMarkCharacter(mark4, false);
                            _Item["Mark5"] = getMarkCharacter(mark5, false);
                            _Item["Mark6"] = getMarkCharacter(mark6, false);
                            _Item["Mark7"] = getMarkCharacter(mark7, false);
                            _Item["Mark8"] = getMarkCharacter(mark8, false);
                        }

                        // `Minimum` and `Maximum` are published as integers whichever rendering
                        // path the marks took.
                        _Item["Minimum"] = jsonObj.jsonObj.getInt(_dr, "Minimum", 0);

                        _Item["Maximum"] = jsonObj.jsonObj.getInt(_dr, "Maximum", 0);
                        // The summed `Average` column is shown against the subject maximum. For
                        // example, a sum of 73.5 with `Maximum` 100 becomes "73.5 / 100".
                        _Item["Average"] = (jsonObj.jsonObj.getFloat(_dr, "Average", 0).ToString("0.0") + " / " + jsonObj.jsonObj.getInt(_dr, "Maximum", 0).ToString());

                        _Items.Add(_Item);
                    }

                    _dr.Close();
                    _Con.Close();

                }

                _Ret.Result = _Items;
            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001002", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Lists the sub-subject breakdown behind a student's term marks, taken unchanged from a
        /// stored procedure. Unlike `web_getStudentGrades`, it does no grading or scaling in code.
        /// </summary>
        public Stream web_getStudentSubGrades(string Args)
        {
            Response _Ret = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }

            List<object> _Items = new List<object>();
            Dictionary<string, object> _Item = null;


            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                Dictionary<string, object> _Data = Utils.parseObject(Args);

                using (_Con = Utils.getConnection(CONN_MAIN))
                {
                    _Con.Open();




                    // The caller's `Term` is passed as the procedure's semester term.
                    _Comm = new SqlCommand("web_Get_Std_SubMarksForParents", _Con);
                    _Comm.CommandType = CommandType.StoredProcedure;
                    _Comm.Parameters.Add(new SqlParameter("@semesterTermID", jsonObj.jsonObj.getInt(_Data, "Term", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@studentID", jsonObj.jsonObj.getInt(_Data, "StudentID", 0)));
                    // The exam term is always 0 from this endpoint. The client has no way to
                    // choose a specific exam term.
                    _Comm.Parameters.Add(new SqlParameter("@examTermID", int.Parse("0")));
                    // The `Language` value is passed through as the report language, defaulting to
                    // 0, so the procedure decides which text it returns in the show-type columns.
                    _Comm.Parameters.Add(new SqlParameter("@reportLanguage", jsonObj.jsonObj.getInt(_Data, "Language", 0)));

                    _dr = _Comm.ExecuteReader();

                    // Each row becomes one dictionary with subject, sub-subject and `IsMaster`
                    // fields. Rows are not grouped by subject here, so clients must group them on
                    // `SubjectID` themselves.
                    while (_dr.Read())
                    {
                        _Item = new Dictionary<string, object>();
                        _Item["SubjectID"] = jsonObj.jsonObj.getInt(_dr, "SubjectID", 0);
                        _Item["SubjectAName"] = jsonObj.jsonObj.getString(_dr, "SubjectAName", "");
                        _Item["SubjectEName"] = jsonObj.jsonObj.getString(_dr, "SubjectEName", "");


                        _Item["SubSubjectID"] = jsonObj.jsonObj.getInt(_dr, "SubSubjectID", 0);
                        _Item["SubSubjectAName"] = jsonObj.jsonObj.getString(_dr, "SubSubjectAName", "");
                        _Item["SubSubjectEName"] = jsonObj.jsonObj.getString(_dr, "SubSubjectEName", "");
                        _Item["IsMaster"] = jsonObj.jsonObj.getInt(_dr, "IsMaster", 0);
                        // Each of the four marks has a show-type text. The keys with and without
                        // the `E` suffix come from separate columns of the procedure's result.
                        _Item["Mark1ShowType"] = jsonObj.jsonObj.getString(_dr, "Mark1ShowType", "");
                        _Item["Mark2ShowType"] = jsonObj.jsonObj.getString(_dr, "Mark2ShowType", "");
                        _Item["Mark3ShowType"] = jsonObj.jsonObj.getString(_dr, "Mark3ShowType", "");
                        _Item["Mark4ShowType"] = jsonObj.jsonObj.getString(_dr, "Mark4ShowType", "");

                        _Item["Mark1ShowTypeE"] = jsonObj.jsonObj.getString(_dr, "Mark1ShowTypeE", "");
                        _Item["Mark2ShowTypeE"] = jsonObj.jsonObj.getString(_dr, "Mark2ShowTypeE", "");
                        _Item["Mark3ShowTypeE"] = jsonObj.jsonObj.getString(_dr, "Mark3ShowTypeE", "");
                        _Item["Mark4ShowTypeE"] = jsonObj.jsonObj.getString(_dr, "Mark4ShowTypeE", "");



                        _Items.Add(_Item);
                    }

                    _dr.Close();
                    _Con.Close();
                }

                _Ret.Result = _Items;

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-prt-001002", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }

        /// <summary>
        /// Records a one-day absence reported by a parent. It returns the positive value produced
        /// by the save procedure, or an error when that value is below 1.
        /// </summary>
        public Stream web_saveParentAddAbsence(string Arg)
        {
            Response _Ret = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }


            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {

                Dictionary<string, object> dicArgs = Utils.parseObject(Arg);

                using (_Con = Utils.getConnection(CONN_MAIN))
                {

                    // Unlike the other endpoints, this one builds the command and its parameters
                    // before opening the connection. That order is fine because the connection is
                    // only needed at execution.
                    _Comm = new SqlCommand("web_Save_ParentStudentAbsence", _Con);
                    _Comm.CommandType = CommandType.StoredProcedure;


                    _Comm.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(dicArgs, "StudentID", 0)));
                    // Both `From` and `To` dates come from the single `AbsenceDate` key, so every
                    // saved absence covers exactly one day. They are passed as strings, so the
                    // procedure does the date conversion.
                    _Comm.Parameters.Add(new SqlParameter("@FromAbsenceDate", jsonObj.jsonObj.getString(dicArgs, "AbsenceDate", "")));
                    _Comm.Parameters.Add(new SqlParameter("@ToAbsenceDate", jsonObj.jsonObj.getString(dicArgs, "AbsenceDate", "")));
                    _Comm.Parameters.Add(new SqlParameter("@ReasonID", jsonObj.jsonObj.getInt(dicArgs, "AbsenceReasonID", 0)));
                    _Comm.Parameters.Add(new SqlParameter("@Notes", jsonObj.jsonObj.getString(dicArgs, "AbsenceNote", "")));
                    _Comm.Parameters.Add(new SqlParameter("@Day", jsonObj.jsonObj.getInt(dicArgs, "AbsenceDay", 0)));
                    // The acting user comes from the server side via `Utils.getCurrentUser`, not
                    // from `Args`.
                    _Comm.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    // No computer name is recorded from this endpoint, so the parameter is always
                    // an empty string.
                    _Comm.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                    _Con.Open();


                    // The procedure's first column of its first row is parsed as an int. A null
                    // scalar or non-numeric text throws here and is reported through the catch.
                    int returnValue = int.Parse(_Comm.ExecuteScalar().ToString());

                    _Con.Close();

                    // Values below 1 are treated as a failed save, and the value itself is
                    // reported as `ErrorNumber`.
                    if (returnValue < 1)
                    {
                        _Ret.Error = true;
                        _Ret.ErrorNumber = returnValue;
                        _Ret.Result = "Could not save Absence";
                    }
                    else
                    {
                        // On success the saved value itself, not `true`, is returned to the
                        // client.
                        _Ret.Result = returnValue;

                    }

                }

            }
            catch (Exception e)
            {
                Utils.handleException(e, "3-gen-005065", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }





        /// <summary>
        /// Builds a parent's profile by adding contract-signing progress flags to the dictionary
        /// returned by `getParentProfile`.
        /// </summary>
        public Stream web_getParentProfile(string Args)
        {
            Response _Ret = new Response();

            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(_Ret);

                return Utils.json(_Ret);
            }

            SqlConnection _Con = null;
            SqlDataReader _dr = null;
            SqlCommand _Comm = null;

            try
            {
                Dictionary<string, object> dicArgs = Utils.parseObject(Args);
                // The same `ID` key is read twice: once as a string for `getParentProfile` and
                // again as an int for the query below. A missing key becomes "0" and 0
                // respectively.
                Dictionary<string, object> Info = getParentProfile(jsonObj.jsonObj.getString(dicArgs, "ID", "0"), CONN_MAIN);

                // All three steps start as false, so a parent with no `SignContractSteps` row is
                // reported as not having started any step.
                Dictionary<string, object> SignContractSteps = new Dictionary<string, object> 
                { 
                    { "UpdateInfo", false },
                    { "ViewDocuments", false },
                    { "SignContract", false }
                };

                using (_Con = Utils.getConnection(CONN_MAIN))
                {

                    // `TOP 1 ... ORDER BY ID DESC` selects only the parent's most recent steps
                    // row, so older rows never affect the flags.
                    _Comm = new SqlCommand("SELECT TOP 1 * FROM SignContractSteps WHERE ParentID = @ID ORDER BY ID DESC", _Con);
                    _Comm.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(dicArgs, "ID", 0)));

                    _Con.Open();
                    _dr = _Comm.ExecuteReader();

                    // Because of `TOP 1`, this loop runs at most once. It overwrites the defaults
                    // only when a row exists.
                    while (_dr.Read())
                    {
                        SignContractSteps["UpdateInfo"] = jsonObj.jsonObj.getBool(_dr, "UpdateInfo", false);
                        SignContractSteps["ViewDocuments"] = jsonObj.jsonObj.getBool(_dr, "ViewDocuments", false);
                        SignContractSteps["SignContract"] = jsonObj.jsonObj.getBool(_dr, "SignContract", false);
                    }

                    _dr.Close();
                    _Con.Close();

                }

                // The flags are nested under one key inside the profile dictionary. Any key of
                // that name returned by `getParentProfile` is replaced.
                Info["SignContractSteps"] = SignContractSteps;

                _Ret.Result = Info;

            }
            catch (Exception e)
            {
                Utils.handleException(e, "1-con-001001", _Ret);
            }
            finally
            {
                Utils.disposeSQL(_Con, _Comm, _dr);
            }

            return Utils.json(_Ret);
        }
    }

}
