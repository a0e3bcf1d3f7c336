/*
 * Exposes JSON service endpoints for mobile-user statistics and for loading and saving student
 * marks. Four statistics methods call web_Get_MobileUserStatistics with a different @Status value.
 * Three mark methods list a section's students, load one student's subject marks, and save marks.
 * Every method checks authentication, opens a connection from CONN_MAIN, runs its commands, maps
 * reader rows into dictionaries collected in a list, puts the outcome in a Response and serializes
 * it with Utils.json. Failures go to Utils.handleException with a per-method code, and the finally
 * block always passes the connection, command and reader to Utils.disposeSQL. Loading and saving
 * marks both resolve a StudentMarksMaster ID first, using the same lookup query, and then pass
 * that ID to a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using WCF.Service.jsonObj;


namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        public Stream web_stats_getActiveUsers(String Args)
        {
            Response response = new Response();
            // When authentication fails, the session error is written into the response and
            // serialized at once, so no connection is opened and Result is never filled with data.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            // A new dictionary is created for every row inside the loop; reusing one instance
            // would make every list entry reflect only the last row read.
            Dictionary<string, object> OBJ = null;
            // The connection, reader and command are declared outside the try block so the finally
            // block can pass whatever was created, possibly still null, to Utils.disposeSQL.
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                con = Utils.getConnection(CONN_MAIN);
                con.Open();
                string SP = "web_Get_MobileUserStatistics";
                cmd = new SqlCommand(SP, con);
                cmd.CommandType = CommandType.StoredProcedure;


                // int.Parse("1") evaluates to the integer 1. This status value is the only input
                // that differs between the four statistics endpoints, which pass 1, 2, 3 and 4.
                cmd.Parameters.Add(new SqlParameter("@Status", int.Parse("1")));

                // The procedure is also given the current user from Utils.getCurrentUser, so
                // results are requested for whoever owns the session rather than an ID from Args.
                cmd.Parameters.Add(new SqlParameter("@UserID",Utils.getCurrentUser()));
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    // Each column is read by name through the jsonObj helpers, with 0 or an empty
                    // string supplied as the default argument for that field.
                    OBJ["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                    OBJ["Name"] = jsonObj.jsonObj.getString(rdr, "Name", "");
                    OBJ["Platform"] = jsonObj.jsonObj.getString(rdr, "Platform", "");
                    OBJ["LastLogin"] = jsonObj.jsonObj.getString(rdr, "LastLogin", "");
                    OBJ["LastLoginMobile"] = jsonObj.jsonObj.getString(rdr, "LastLoginMobile", "");
                    

                    LST.Add(OBJ);
                }

                // Result is assigned only after the read loop finishes, so an exception part-way
                // through the rows leaves Result without the partial list and the catch block
                // fills in the error instead.
                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                // The error code passed here is different in each method, so a logged failure can
                // be traced to this specific endpoint.
                Utils.handleException(EX, "1-stat-001001", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        public Stream web_stats_getInactiveUsers(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            Dictionary<string, object> OBJ = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                con = Utils.getConnection(CONN_MAIN);
                con.Open();
                string SP = "web_Get_MobileUserStatistics";
                cmd = new SqlCommand(SP, con);
                cmd.CommandType = CommandType.StoredProcedure;


               

                // A status of 2 selects this endpoint's result set from the shared statistics
                // procedure.
                cmd.Parameters.Add(new SqlParameter("@Status", int.Parse("2")));

                cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));


                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    OBJ["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                    OBJ["Name"] = jsonObj.jsonObj.getString(rdr, "Name", "");
                    OBJ["Tel"] = jsonObj.jsonObj.getString(rdr, "Tel", "");
                    OBJ["Class"] = jsonObj.jsonObj.getString(rdr, "Class", "");
                    OBJ["LastLogin"] = jsonObj.jsonObj.getString(rdr, "LastLogin", "");
                    OBJ["LastLoginMobile"] = jsonObj.jsonObj.getString(rdr, "LastLoginMobile", "");
                   
                    LST.Add(OBJ);
                }

                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                Utils.handleException(EX, "1-stat-001002", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        public Stream web_stats_getInactivePortalParents(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            Dictionary<string, object> OBJ = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                con = Utils.getConnection(CONN_MAIN);
                con.Open();
                string SP = "web_Get_MobileUserStatistics";
                cmd = new SqlCommand(SP, con);
                cmd.CommandType = CommandType.StoredProcedure;


                

                // A status of 3 selects this endpoint's result set from the shared procedure.
                cmd.Parameters.Add(new SqlParameter("@Status", int.Parse("3")));

                cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    OBJ["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                    OBJ["Name"] = jsonObj.jsonObj.getString(rdr, "Name", "");
                    OBJ["Tel"] = jsonObj.jsonObj.getString(rdr, "Tel", "");
                    OBJ["Class"] = jsonObj.jsonObj.getString(rdr, "Class", "");
                    OBJ["LastLogin"] = jsonObj.jsonObj.getString(rdr, "LastLogin", "");
                    OBJ["LastLoginMobile"] = jsonObj.jsonObj.getString(rdr, "LastLoginMobile", "");

                    LST.Add(OBJ);
                }

                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                Utils.handleException(EX, "1-stat-001003", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        public Stream web_stats_getInactiveParents(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            Dictionary<string, object> OBJ = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                con = Utils.getConnection(CONN_MAIN);
                con.Open();
                string SP = "web_Get_MobileUserStatistics";
                cmd = new SqlCommand(SP, con);
                cmd.CommandType = CommandType.StoredProcedure;


                

                // A status of 4 selects this endpoint's result set from the shared procedure.
                cmd.Parameters.Add(new SqlParameter("@Status", int.Parse("4")));

                cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));


                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    OBJ["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
                    OBJ["Name"] = jsonObj.jsonObj.getString(rdr, "Name", "");
                    OBJ["Tel"] = jsonObj.jsonObj.getString(rdr, "Tel", "");
                    OBJ["Class"] = jsonObj.jsonObj.getString(rdr, "Class", "");
                    OBJ["LastLogin"] = jsonObj.jsonObj.getString(rdr, "LastLogin", "");
                    OBJ["LastLoginMobile"] = jsonObj.jsonObj.getString(rdr, "LastLoginMobile", "");

                    LST.Add(OBJ);
                }

                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                Utils.handleException(EX, "1-stat-001004", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Lists the students of one school, class and section for mark entry. It first works out a
        /// TutorID for the requesting teacher, then reads the student rows from
        /// web_LoadMarksStudents and attaches that TutorID to every row.
        /// </summary>
        public Stream web_get_KG_Students(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            Dictionary<string, object> OBJ = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                // Args is parsed into a dictionary. Every ID below is read from it with getInt and
                // a default of 0, so a key absent from the input is sent to SQL as 0.
                Dictionary<string, object> INPUT = Utils.parseObject(Args);


                con = Utils.getConnection(CONN_MAIN);
                con.Open();

                // The inner SELECT returns TeacherID1 only when it equals the given TeacherID for
                // that school, class and section. The outer ISNULL turns "no matching row" into 0.
                // For example, TeacherID 12 with a section whose TeacherID1 is 12 yields 12; if
                // TeacherID1 is 7, the result is 0.
                SqlCommand cmdTeacherId = new SqlCommand("SELECT ISNULL((SELECT ISNULL(TeacherID1, 0) AS TeacherID1\r\n" +
                                                             "FROM Class_Section\r\n" +
                                                             "WHERE SchoolID=@SchoolID AND ClassID = @ClassID AND SectionID = @SectionID \r\n" +
                                                                   "AND TeacherID1=@TeacherID),0)", con);
                cmdTeacherId.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmdTeacherId.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(INPUT, "ClassID", 0)));
                cmdTeacherId.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(INPUT, "SectionID", 0)));
                cmdTeacherId.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(INPUT, "TeacherID", 0)));

                // Because of the outer ISNULL, the scalar is a number and never DBNull. ToString
                // followed by int.Parse converts it to an int. A SQL error, such as the subquery
                // matching more than one row, surfaces as an exception handled by the catch block.
                int TutorID = int.Parse(cmdTeacherId.ExecuteScalar().ToString());

                // The computed TutorID is written through the error-log helper even on success, as
                // a trace value.
                Utils.writeToErrorLog("getTutorID ::  " + TutorID, null);

                // The stored procedure runs on the same open connection. Its parameters are read
                // again from INPUT rather than reused from cmdTeacherId.
                cmd = new SqlCommand("web_LoadMarksStudents", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(INPUT, "ClassID", 0)));
                cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(INPUT, "SectionID", 0)));
                cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(INPUT, "ReportID", 0)));
                cmd.Parameters.Add(new SqlParameter("@CategoryID", jsonObj.jsonObj.getInt(INPUT, "CategoryID", 0)));
                cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(INPUT, "SubjectID", 0)));
                cmd.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(INPUT, "TermID", 0)));
                cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(INPUT, "TeacherID", 0)));

                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    OBJ["StudentID"] = jsonObj.jsonObj.getInt(rdr, "StudentID", 0);
                    OBJ["MasterID"] = jsonObj.jsonObj.getInt(rdr, "MasterID", 0);
                    OBJ["StudentCode"] = jsonObj.jsonObj.getString(rdr, "StudentCode", "");
                    OBJ["StudentName"] = jsonObj.jsonObj.getString(rdr, "StudentName", "");
                    // The JSON key StudentEName is filled from the column StudentNameE, so the
                    // client-facing name and the result-set name differ.
                    OBJ["StudentEName"] = jsonObj.jsonObj.getString(rdr, "StudentNameE", "");
                    OBJ["Notes"] = jsonObj.jsonObj.getString(rdr, "Notes", "");
                    OBJ["TutorComment"] = jsonObj.jsonObj.getString(rdr, "TutorComment", "");
                    OBJ["PrincipalComment"] = jsonObj.jsonObj.getString(rdr, "PrincipalComment", "");
                    OBJ["HasNote"] = jsonObj.jsonObj.getBool(rdr, "HasNote", false);
                    OBJ["Marks"] = jsonObj.jsonObj.getString(rdr, "Marks", "");
                    // The JSON key HasMarks reads the column HasMark. The column name is singular
                    // and the key is plural.
                    OBJ["HasMarks"] = jsonObj.jsonObj.getBool(rdr, "HasMark", false);
                    // TutorID is computed once before the loop, so every row carries the same
                    // value: either the requesting TeacherID or 0.
                    OBJ["TutorID"] = TutorID;
                    OBJ["AllowEnterMarks"] = jsonObj.jsonObj.getBool(rdr, "AllowEnterMarks", false);
                    LST.Add(OBJ);
                }

                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                Utils.handleException(EX, "1-stdkg-001088", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        public Stream web_Load_KG_StudentSubjects(String Args)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            List<object> LST = new List<object>();
            Dictionary<string, object> OBJ = null;
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;
            try
            {
                Dictionary<string, object> INPUT = Utils.parseObject(Args);

                con = Utils.getConnection(CONN_MAIN);
                con.Open();


                // Looks up the master-marks row for a student by school, class, section, key stage
                // and term, returning 0 when none matches. web_saveStudentMarks uses the same
                // query text, so loading and saving agree on which master row belongs to a
                // student.
                SqlCommand cmdMaster = new SqlCommand("SELECT ISNULL((SELECT ISNULL(ID, 0) AS ID\r\n" +
                                                                                 "FROM StudentMarksMaster\r\n" +
                                                                                 "WHERE StudentID = @StudentID AND SchoolID=@SchoolID AND ClassID = @ClassID\r\n" +
                                                                                       "AND SectionID = @SectionID\r\n" +
                                                                                       "AND KeyStageID=@KeyStageID AND TermID = @TermID),0)", con);
                cmdMaster.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(INPUT, "StudentID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(INPUT, "ReportID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(INPUT, "TermID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(INPUT, "ClassID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(INPUT, "SectionID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(INPUT, "KeyStageID", 0)));


                // When the student has no master row yet, MasterID is 0 and is passed to the
                // procedure as 0.
                int MasterID = int.Parse(cmdMaster.ExecuteScalar().ToString());

                // The resolved MasterID is traced through the error-log helper before the subjects
                // are loaded.
                Utils.writeToErrorLog("masterID ::  " + MasterID, null);


                cmd = new SqlCommand("web_LoadPrimarySubjectsMarks", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(INPUT, "StudentID", 0)));
                cmd.Parameters.Add(new SqlParameter("@MasterID", MasterID));
                cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(INPUT, "ReportID", 0)));
                // @IsFoundation is always 1 here, whatever the input contains.
                cmd.Parameters.Add(new SqlParameter("@IsFoundation", 1));
                cmd.Parameters.Add(new SqlParameter("@CategoryID", jsonObj.jsonObj.getInt(INPUT, "CategoryID", 0)));
                cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(INPUT, "SubjectID", 0)));



                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    OBJ = new Dictionary<string, object>();
                    // The JSON key ID is filled from the MasterID column, not from a column named
                    // ID.
                    OBJ["ID"] = jsonObj.jsonObj.getInt(rdr, "MasterID", 0);
                    OBJ["DetailID"] = jsonObj.jsonObj.getInt(rdr, "DetailID", 0);
                    OBJ["SubjectID"] = jsonObj.jsonObj.getInt(rdr, "SubjectID", 0);
                    OBJ["IsComment"] = jsonObj.jsonObj.getBool(rdr, "IsComment", false);
                    OBJ["CommentLength"] = jsonObj.jsonObj.getInt(rdr, "CommentLength", 0);
                    OBJ["MarkType"] = jsonObj.jsonObj.getInt(rdr, "MarkType", 0);
                    OBJ["MarkType2"] = jsonObj.jsonObj.getInt(rdr, "MarkType2", 0);
                    // QuestionID and QuestionOrderNo are passed through unchanged. Row order is
                    // whatever the procedure returns, because nothing is sorted here.
                    OBJ["QuestionID"] = jsonObj.jsonObj.getInt(rdr, "QuestionID", 0);
                    OBJ["QuestionOrderNo"] = jsonObj.jsonObj.getInt(rdr, "QuestionOrderNo", 0);
                    OBJ["CategoryName"] = jsonObj.jsonObj.getString(rdr, "CategoryName", "");
                    OBJ["CategoryNameA"] = jsonObj.jsonObj.getString(rdr, "CategoryNameA", "");
                    OBJ["SubjectName"] = jsonObj.jsonObj.getString(rdr, "SubjectName", "");
                    OBJ["SubjectNameA"] = jsonObj.jsonObj.getString(rdr, "SubjectNameA", "");
                    OBJ["Question"] = jsonObj.jsonObj.getString(rdr, "Question", "");
                    OBJ["QuestionA"] = jsonObj.jsonObj.getString(rdr, "QuestionA", "");
                    OBJ["Question_Desc1"] = jsonObj.jsonObj.getString(rdr, "Question_Desc1", "");
                    OBJ["Question_Desc2"] = jsonObj.jsonObj.getString(rdr, "Question_Desc2", "");
                    OBJ["Question_Desc3"] = jsonObj.jsonObj.getString(rdr, "Question_Desc3", "");
                    OBJ["Question_Desc4"] = jsonObj.jsonObj.getString(rdr, "Question_Desc4", "");
                    // Each row carries up to four mark slots, each with an integer ID and a text
                    // mark. A slot the procedure leaves empty comes back as the 0 or empty-string
                    // default supplied to the helper.
                    OBJ["MarkID"] = jsonObj.jsonObj.getInt(rdr, "MarkID", 0);
                    OBJ["Mark"] = jsonObj.jsonObj.getString(rdr, "Mark", "");
                    OBJ["MarkID2"] = jsonObj.jsonObj.getInt(rdr, "MarkID2", 0);
                    OBJ["Mark2"] = jsonObj.jsonObj.getString(rdr, "Mark2", "");
                    OBJ["MarkID3"] = jsonObj.jsonObj.getInt(rdr, "MarkID3", 0);
                    OBJ["Mark3"] = jsonObj.jsonObj.getString(rdr, "Mark3", "");
                    OBJ["MarkID4"] = jsonObj.jsonObj.getInt(rdr, "MarkID4", 0);
                    OBJ["Mark4"] = jsonObj.jsonObj.getString(rdr, "Mark4", "");
                    OBJ["CourseComment"] = jsonObj.jsonObj.getString(rdr, "CourseComment", "");
                    // ShowQuestionDesc is read as a boolean with a false default, next to the four
                    // Question_Desc text fields above.
                    OBJ["ShowQuestionDesc"] = jsonObj.jsonObj.getBool(rdr, "ShowQuestionDesc", false);
                    LST.Add(OBJ);
                }

                rdr.Close();
                con.Close();
                response.Result = LST;
            }
            catch (Exception EX)
            {
                Utils.handleException(EX, "1-stdkg-001089", response);
            }
            finally
            {
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

        /// <summary>
        /// Saves marks for one student. It resolves the StudentMarksMaster ID with the same lookup
        /// used when loading, passes it with the input fields to Web_Save_StudentMarksMaster, and
        /// reports the procedure's scalar result as either success or an error number.
        /// </summary>
        public Stream web_saveStudentMarks(String Arg)
        {
            Response response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
                return Utils.json(response);
            }
            SqlConnection con = null;
            SqlDataReader rdr = null;
            SqlCommand cmd = null;

            try
            {
                // The request JSON arrives in Arg. All numeric fields below default to 0 and
                // string fields to an empty string when absent.
                Dictionary<string, object> INPUT = Utils.parseObject(Arg);
                con = Utils.getConnection(CONN_MAIN);
                con.Open();

                SqlCommand cmdMaster = new SqlCommand("SELECT ISNULL((SELECT ISNULL(ID, 0) AS ID\r\n" +
                                                                                "FROM StudentMarksMaster\r\n" +
                                                                                "WHERE StudentID = @StudentID AND SchoolID=@SchoolID AND ClassID = @ClassID \r\n" +
                                                                                      "AND SectionID = @SectionID AND KeyStageID=@KeyStageID AND TermID=@TermID),0)", con);
                cmdMaster.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(INPUT, "StudentID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(INPUT, "ReportID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(INPUT, "TermID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(INPUT, "ClassID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(INPUT, "SectionID", 0)));
                cmdMaster.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(INPUT, "KeyStageID", 0)));

                // MasterID is 0 when the student has no master row for this school, class,
                // section, key stage and term. That 0 is forwarded as @ID, and the procedure
                // decides what to do with it.
                int MasterID = int.Parse(cmdMaster.ExecuteScalar().ToString());

                Utils.writeToErrorLog("masterID ::  " + MasterID, null);

                cmd = new SqlCommand("Web_Save_StudentMarksMaster", con);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ID",MasterID));
                cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(INPUT, "StudentID", 0)));
                cmd.Parameters.Add(new SqlParameter("@CurrentYear", jsonObj.jsonObj.getInt(INPUT, "CurrentYear", 0)));
                cmd.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(INPUT, "TermID", 0)));
                cmd.Parameters.Add(new SqlParameter("@ReportID", jsonObj.jsonObj.getInt(INPUT, "ReportID", 0)));
                // @Comment and @CurrentComputer are always sent as empty strings. No input value
                // feeds them.
                cmd.Parameters.Add(new SqlParameter("@Comment", ""));
                cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(INPUT, "SchoolID", 0)));
                cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(INPUT, "ClassID", 0)));
                cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(INPUT, "SectionID", 0)));
                cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(INPUT, "KeyStageID", 0)));
                // @Details comes from the input key StrDetails, not Details. It and DeletedItems
                // are passed through as raw strings whose format is defined between the client and
                // the procedure.
                cmd.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(INPUT, "StrDetails", "")));
                cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(INPUT, "DeletedItems", "")));
                cmd.Parameters.Add(new SqlParameter("@IsFoundationStage", jsonObj.jsonObj.getInt(INPUT, "IsFoundationStage", 0)));
                cmd.Parameters.Add(new SqlParameter("@IsTeacher", jsonObj.jsonObj.getInt(INPUT, "IsTeacher", 0)));
                cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(INPUT, "TeacherID", 0)));
                cmd.Parameters.Add(new SqlParameter("@CategoryID", jsonObj.jsonObj.getInt(INPUT, "CategoryID", 0)));
                cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(INPUT, "SubjectID", 0)));
                // The acting user is taken from the session through Utils.getCurrentUser, not from
                // the request body.
                cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));

                // The procedure's first result value is converted through ToString and int.Parse.
                // A non-numeric result makes int.Parse throw, and that is reported through the
                // catch block.
                int ResultID = int.Parse(cmd.ExecuteScalar().ToString());

                // The connection is closed before the response is built, since no further database
                // work follows.
                con.Close();
                // Any result below 1 counts as failure. For example, a result of -2 produces Error
                // true, ErrorNumber -2 and the fixed message as Result. A result of 0 is also a
                // failure. A positive value such as 57 becomes the Result.
                if (ResultID < 1)
                {

                    response.Error = true;
                    response.ErrorNumber = ResultID;
                    response.Result = "Could not save Student Marks";
                }
                else
                {
                    response.Result = ResultID;
                }
            }
            catch (Exception EX)
            {
                // Parsing, lookup, save or conversion failures all end here with this method's
                // code. Result then holds no ID.
                Utils.handleException(EX, "1-stdkg-001091", response);
            }
            finally
            {
                // No reader is opened in this method, so rdr is still null when it reaches
                // disposeSQL with the connection and command.
                Utils.disposeSQL(con, cmd, rdr);
            }
            return Utils.json(response);
        }

    }


}
