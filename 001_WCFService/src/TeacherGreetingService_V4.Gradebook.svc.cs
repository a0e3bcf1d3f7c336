/*
 * Implements part of a WCF service that reads and writes school marks data in SQL Server: it saves
 * and deletes student marks, lists gradebook rows, class-section exams and sub-subjects, returns
 * per-student marks and mark summaries, and lists quizzes awaiting approval. Each endpoint parses
 * its string argument into a dictionary, opens a connection from CONN_MAIN, binds parameters with
 * 0 or empty-string fallbacks, and runs either a parameterised query or a stored procedure. Read
 * endpoints turn each row into a name-to-value dictionary and return the list; write endpoints
 * read a single integer status. Results and errors travel in a Response that Utils.json serialises
 * into the returned Stream, and the methods share no state besides the CONN_MAIN setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web.Configuration;
using WCF.Service.jsonObj;

namespace WCF.Service
{
  public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
  {

    /// <summary>
    /// Saves marks for one subject, term and exam through Save_Std_Marks; the procedure's scalar
    /// result decides whether the response reports success or an error.
    /// </summary>
    public Stream web_saveStdMarks(string Arg)
    {

      // Built up through the method and serialised at the end, whether the call succeeded or an
      // exception was handled.
      Response response = new Response();
      // Declared outside the try so the finally block can pass them to Utils.disposeSQL; the
      // reader is never assigned here and stays null.
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        // Parsed inside the try, so malformed input is routed to Utils.handleException instead of
        // leaving the method.
        Dictionary<string, object> o = Utils.parseObject(Arg);


        // The using block disposes the connection when it ends, and the finally block also hands
        // the same connection to Utils.disposeSQL.
        using (conn = Utils.getConnection(CONN_MAIN))
        {
          //object command text 'Save_Std_Marks'.
          cmd = new SqlCommand("Save_Std_Marks", conn);
          cmd.CommandType = CommandType.StoredProcedure;
          //set parameters
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          // Each missing numeric key is bound as 0 and each missing text key as an empty string,
          // so the procedure receives every parameter even when the client omits fields.
          cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
          cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(o, "TermYear", 0)));
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          // The per-student detail payload is read from the "StrDetails" key and passed unchanged
          // as text to @StdDetails.
          cmd.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(o, "StrDetails", "")));
          cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(o, "DeletedItems", "")));
          cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
          // Always bound as an empty string by every method in this file that sends it.
          cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
          cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(o, "ExamID", 0)));

          // The connection is opened only once all parameters are bound, just before execution.
          conn.Open();
          // ExecuteScalar returns the first column of the first row; a null or non-integer value
          // makes ToString or int.Parse throw, which the catch block turns into an error response.
          int iValue = int.Parse(cmd.ExecuteScalar().ToString());
          conn.Close();
          // Values below 1 signal failure: a result of -2 gives Error true, ErrorNumber -2 and the
          // fixed message, while 15 is returned as Result 15.
          if (iValue < 1)
          {
            response.Error = true;
            response.ErrorNumber = iValue;
            response.Result = "Could not save Template";
          }
          else
          {
            response.Result = iValue;
          }
        }
      }
      catch (Exception ex)
      {
        // Each method passes its own code string so the handled error can be told apart from the
        // others.
        Utils.handleException(ex, "7-mrks-00007", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      // Reached after success and after a handled exception alike, so the caller always gets a
      // serialised Response.
      return Utils.json(response);
    }
    #region Gradebook

    /// <summary>
    /// Lists gradebook rows from web_vwGarnevoGradebook for the current user, narrowed by optional
    /// filters from the arguments.
    /// </summary>
    public Stream gradebook_garnevoGetGradebook(string args)
    {
      Response response = new Response();
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();

          // UserID is always matched; every other numeric filter uses the (@X = 0 OR column = @X)
          // form, so 0 means no filter, e.g. SchoolID 0 with ClassID 4 returns class 4 rows from
          // all schools. An empty CategoryDescription skips that test, and otherwise it matches as
          // a substring, with any % or _ in the input acting as LIKE wildcards.
          string strQuery = $" SELECT * FROM web_vwGarnevoGradebook \r\n                                      WHERE UserID = @UserID \r\n                                      AND (@SemesterID = 0 OR SemesterID = @SemesterID) \r\n                                      AND (@SchoolID=0 OR SchoolID=@SchoolID) \r\n                                      AND (@SectionID = 0 OR SectionID=@SectionID)\r\n                                      AND (@ClassID = 0 OR ClassID=@ClassID)\r\n                                      AND (@SubjectID = 0 OR SubjectID=@SubjectID) \r\n                                      AND (@SubSubjectID = 0 OR SubSubjectID = @SubSubjectID)\r\n                                      AND (@CategoryDescription='' OR CategoryDescription LIKE '%'+ @CategoryDescription +'%')\r\n                                    ";
          cmd = new SqlCommand(strQuery, conn);
          cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
          cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(o, "SemesterID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(o, "SubSubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@CategoryDescription", jsonObj.jsonObj.getString(o, "CategoryDescription", "")));
          // Each row becomes a dictionary keyed by column name, added to lst in the order the
          // reader returns rows.
          rdr = cmd.ExecuteReader();
          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();
            for (int i = 0; i < rdr.FieldCount; i++)
            {
              var value = rdr.GetValue(i);
              // SQL NULL arrives as DBNull.Value, which has a type, so GetType never sees null
              // here; NULLs pass through unchanged.
              if (value.GetType().Equals(DateTime.Now.GetType()))
              {
                // DateTime values become day/month/year text with a four-digit year and the time
                // dropped; since no culture is given, the slash is replaced by the current
                // culture's date separator.
                value = String.Format("{0:dd/MM/yyyy}", value);
              }
              // If the result set has two columns with the same name, the later column overwrites
              // the earlier one in the dictionary.
              dict[rdr.GetName(i)] = value;
            }
            lst.Add(dict);
          }
          // The reader is closed before the connection, and both close before the using block
          // disposes the connection.
          rdr.Close();
          conn.Close();
        }

        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "1-gb-000001", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Lists exam rows from vwClass_Section_Exams for a school, class and section, using the same
    /// row-to-dictionary conversion as the gradebook listing.
    /// </summary>
    public Stream gradebook_garnevoGetClassSectionExams(string args)
    {
      Response response = new Response();
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();


          // A SchoolID of 0 matches every school; the rows are sorted by ExamID so the client
          // receives exams in that order.
          string strQuery = $" SELECT * FROM vwClass_Section_Exams \r\n                                      WHERE (@SchoolID=0 OR SchoolID=@SchoolID)\r\n                                      AND (ClassID=0 OR ClassID=@ClassID) \r\n                                      AND (SectionID = 0 OR SectionID=@SectionID) \r\n                                      ORDER BY ExamID\r\n                                    ";
          cmd = new SqlCommand(strQuery, conn);
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));


          rdr = cmd.ExecuteReader();
          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();
            for (int i = 0; i < rdr.FieldCount; i++)
            {
              var value = rdr.GetValue(i);
              if (value.GetType().Equals(DateTime.Now.GetType()))
              {
                value = String.Format("{0:dd/MM/yyyy}", value);
              }
              dict[rdr.GetName(i)] = value;
            }
            lst.Add(dict);
          }
          rdr.Close();
          conn.Close();
        }

        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "2-gb-000002", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Lists the sub-subjects attached to a section's subjects, with their exam links, filtered by
    /// school, class, section and subject.
    /// </summary>
    public Stream gradebook_garnevoGetSubSubjects(string args)
    {
      Response response = new Response();
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();


          // The inner joins keep only sub-subjects that have a detail row and a matching
          // Class_Section_Exam_Subsubject row for the same school, class, section and subject.
          // SELECT * over four tables repeats names such as ID, so only the last column read with
          // each name survives in the row dictionary.
          string strQuery = $"SELECT * FROM Section_Subject SS\r\n                                     INNER JOIN Section_SubjectDetails SSD ON SS.ID = SSD.SectionSubjectID \r\n                                     INNER JOIN SubSubjects Sub ON SSD.SubSubjectID = Sub.ID \r\n                                     INNER JOIN Class_Section_Exam_Subsubject CCES ON SS.SchoolID=CCES.SchoolID AND SS.ClassID= CCES.ClassID AND SS.SectionID= CCES.SectionID AND  SS.SubjectId= CCES.SubjectID AND SUB.ID=CCES.SubSubjectID AND SSD.SubSubjectID= CCES.SubSubjectID\r\n                                     WHERE (@SchoolID = 0 OR SS.SchoolID = @SchoolID) AND (@ClassID = 0 OR SS.ClassID = @ClassID) AND (@SectionID = 0 OR SS.SectionID = @SectionID) AND (@SubjectID = 0 OR SS.SubjectID =@SubjectID)\r\n                                    ";
          cmd = new SqlCommand(strQuery, conn);
          // A 0 for any of these four values turns off that filter, so passing all zeros lists
          // every linked sub-subject.
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          rdr = cmd.ExecuteReader();
          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();
            for (int i = 0; i < rdr.FieldCount; i++)
            {
              var value = rdr.GetValue(i);
              if (value.GetType().Equals(DateTime.Now.GetType()))
              {
                value = String.Format("{0:dd/MM/yyyy}", value);
              }
              dict[rdr.GetName(i)] = value;
            }
            lst.Add(dict);
          }
          rdr.Close();
          conn.Close();
        }

        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "3-gb-000003", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Fetches per-student marks for one exam and sub-subject through a stored procedure and
    /// returns a fixed set of fields per student.
    /// </summary>
    public Stream gradebook_garnevoGetSubMarksDetailsByExams_withMarks(string args)
    {
      Response response = new Response();
      // Parsing happens before the try, so an exception from Utils.parseObject leaves the method
      // instead of reaching Utils.handleException.
      Dictionary<string, object> d = Utils.parseObject(args);
      SqlCommand cmd = null;
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      try
      {

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();
          cmd = new SqlCommand("web_Get_StudentsSubMarksDetailsByExams_WithMark", conn);
          cmd.CommandType = CommandType.StoredProcedure;
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(d, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(d, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(d, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(d, "SubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(d, "SubSubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@GenderID", jsonObj.jsonObj.getInt(d, "GenderID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ReligionID", jsonObj.jsonObj.getInt(d, "ReligionID", 0)));
          // The procedure's @TermID is filled from the "Term" key of the arguments.
          cmd.Parameters.Add(new SqlParameter("@TermID", jsonObj.jsonObj.getInt(d, "Term", 0)));
          cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(d, "ExamID", 0)));
          cmd.Parameters.Add(new SqlParameter("@MarkField", jsonObj.jsonObj.getString(d, "MarkField", "")));
          // ExamDate is passed as the raw string from the arguments; any conversion to a date
          // happens in the procedure.
          cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(d, "ExamDate", "")));
          cmd.Parameters.Add(new SqlParameter("@CategoryDescription", jsonObj.jsonObj.getString(d, "CategoryDescription", "")));
          cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
          cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
          // GarnevoUserTypeID defaults to 0 when absent, and how that value is handled depends on
          // the procedure.
          cmd.Parameters.Add(new SqlParameter("@GarnevoUserTypeID", jsonObj.jsonObj.getInt(d, "GarnevoUserTypeID", 0)));
          rdr = cmd.ExecuteReader();


          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();

            // Only these ten fields reach the client, each read by name with a typed fallback, so
            // extra result columns are dropped and a missing or unreadable value becomes 0, 0.0,
            // false or an empty string.
            dict["ID"] = jsonObj.jsonObj.getInt(rdr, "ID", 0);
            dict["StudentID"] = jsonObj.jsonObj.getInt(rdr, "StudentID", 0);
            dict["StudentCode"] = jsonObj.jsonObj.getString(rdr, "StudentCode", "");
            dict["StudentName"] = jsonObj.jsonObj.getString(rdr, "StudentName", "");
            dict["StudentEName"] = jsonObj.jsonObj.getString(rdr, "StudentEName", "");
            dict["Mark"] = jsonObj.jsonObj.getFloat(rdr, "Mark", 0);
            dict["MarkTotal"] = jsonObj.jsonObj.getFloat(rdr, "MarkTotal", 0);
            dict["MarkClose"] = jsonObj.jsonObj.getBool(rdr, "MarkClose", false);
            dict["NotIncludeInTotalMark"] = jsonObj.jsonObj.getBool(rdr, "NotIncludeInTotalMark", false);
            dict["StudentActualMark"] = jsonObj.jsonObj.getFloat(rdr, "StudentActualMark", 0F);

            lst.Add(dict);
          }
          rdr.Close();
          conn.Close();
        }

        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "4-gb-000004", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Saves marks for one exam and sub-subject through Save_Std_MarksDetailsByExams_WithMark and
    /// reports its integer result the same way as web_saveStdMarks.
    /// </summary>
    public Stream gradebook_garnevoSaveStdMarksDetailsByExams_WithMark(string args)
    {
      Response response = new Response();
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);


        using (conn = Utils.getConnection(CONN_MAIN))
        {
          cmd = new SqlCommand("Save_Std_MarksDetailsByExams_WithMark", conn);
          cmd.CommandType = CommandType.StoredProcedure;
          //set parameters
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(o, "SubSubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(o, "ExamDate", "")));
          cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
          cmd.Parameters.Add(new SqlParameter("@TermYear", jsonObj.jsonObj.getInt(o, "TermYear", 0)));
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(o, "ExamID", 0)));
          cmd.Parameters.Add(new SqlParameter("@StdDetails", jsonObj.jsonObj.getString(o, "StrDetails", "")));
          cmd.Parameters.Add(new SqlParameter("@MarkField", jsonObj.jsonObj.getString(o, "MarkField", "")));
          // A missing NotIncludeInTotalMark key is bound as false.
          cmd.Parameters.Add(new SqlParameter("@NotIncludeInTotalMark", jsonObj.jsonObj.getBool(o, "NotIncludeInTotalMark", false)));
          cmd.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(o, "DeletedItems", "")));
          cmd.Parameters.Add(new SqlParameter("@CategoryDescription", jsonObj.jsonObj.getString(o, "CategoryDescription", "")));
          // ExamActualMark is bound as text rather than a number, with an empty string when
          // absent.
          cmd.Parameters.Add(new SqlParameter("@ExamActualMark", jsonObj.jsonObj.getString(o, "ExamActualMark", "")));
          cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
          cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
          cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(o, "TeacherID", 0)));
          conn.Open();
          // As in the other save methods, a result below 1 is reported as an error carrying that
          // number, and a null or non-numeric result throws into the catch block.
          int iValue = int.Parse(cmd.ExecuteScalar().ToString());
          conn.Close();
          if (iValue < 1)
          {
            response.Error = true;
            response.ErrorNumber = iValue;
            response.Result = "Could not save Template";
          }
          else
          {
            response.Result = iValue;
          }
        }
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "5-gb-000005", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Returns the rows of the web_MarksDetailsSummary procedure for one school, class, section,
    /// subject, exam and term.
    /// </summary>
    public Stream gradebook_garnevoGetMarksDetailsSummary(string args)
    {
      Response response = new Response();
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand sqlCommand = null;
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      // Parsed before the try, as in the per-student marks method, so a parse exception is not
      // passed to Utils.handleException.
      Dictionary<string, object> o = Utils.parseObject(args);
      try
      {

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();
          // This command is a local inside the using block, separate from the sqlCommand variable
          // declared above.
          SqlCommand cmd = new SqlCommand("web_MarksDetailsSummary", conn);
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(o, "ExamID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SelectedTerm", jsonObj.jsonObj.getInt(o, "SelectedTerm", 0)));
          // The command type only has to be set before ExecuteReader, so setting it after the
          // parameters works.
          cmd.CommandType = CommandType.StoredProcedure;


          rdr = cmd.ExecuteReader();
          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();
            for (int i = 0; i < rdr.FieldCount; i++)
            {
              var value = rdr.GetValue(i);
              // Unlike the other listings, values are stored raw, so DateTime columns reach
              // Utils.json without the day/month/year formatting.
              dict[rdr.GetName(i)] = rdr.GetValue(i);
            }
            lst.Add(dict);
          }
          rdr.Close();
          conn.Close();
        }


        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "6-gb-000006", response);
      }
      finally
      {
        Utils.disposeSQL(conn, sqlCommand, rdr);
      }
      return Utils.json(response);
    }
    /// <summary>
    /// Deletes a gradebook entry through web_Delete_Gradebook, identified by subject, sub-subject,
    /// exam date, exam, term, school, class, section and category.
    /// </summary>
    public Stream gradebook_garnevoDeleteGradebook(string args)
    {
      Response response = new Response();
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);


        using (conn = Utils.getConnection(CONN_MAIN))
        {
          cmd = new SqlCommand("web_Delete_Gradebook", conn);
          cmd.CommandType = CommandType.StoredProcedure;
          //set parameters
          cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(o, "SubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SubSubjectID", jsonObj.jsonObj.getInt(o, "SubSubjectID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ExamDate", jsonObj.jsonObj.getString(o, "ExamDate", "")));
          cmd.Parameters.Add(new SqlParameter("@ExamID", jsonObj.jsonObj.getInt(o, "ExamID", 0)));
          cmd.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(o, "Term", 0)));
          cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(o, "SchoolID", 0)));
          cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(o, "ClassID", 0)));
          cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(o, "SectionID", 0)));
          cmd.Parameters.Add(new SqlParameter("@CategoryDescription", jsonObj.jsonObj.getString(o, "CategoryDescription", "")));
          cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
          cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
          conn.Open();
          // A result below 1 returns Error true with that number and a delete message; otherwise
          // the number is returned as Result.
          int iValue = int.Parse(cmd.ExecuteScalar().ToString());
          conn.Close();
          if (iValue < 1)
          {
            response.Error = true;
            response.ErrorNumber = iValue;
            response.Result = "Could not delete Template";
          }
          else
          {
            response.Result = iValue;
          }
        }
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "7-gb-000007", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }

    #endregion
    #region Quizzes
    /// <summary>
    /// Lists active quizzes not yet approved whose school, class, section and subject match the
    /// current user's coordinator rights.
    /// </summary>
    public Stream quizzes_garnevoGetApprovalQuizzes(string args)
    {
      Response response = new Response();
      List<object> lst = new List<object>();
      Dictionary<string, object> dict = null;
      SqlConnection conn = null;
      SqlDataReader rdr = null;
      SqlCommand cmd = null;
      try
      {

        Dictionary<string, object> o = Utils.parseObject(args);

        using (conn = Utils.getConnection(CONN_MAIN))
        {
          conn.Open();

          // The inner join with Coordinator_Rights restricts rows to the current user's rights,
          // and DISTINCT removes repeats when several rights rows match one quiz. A NULL Approved
          // counts as 0, so it is listed as unapproved. The left joins keep quizzes whose teacher,
          // subject, class or section is missing, with those name columns returned as DBNull. Rows
          // come back with the highest quiz ID first.
          string strQuery = $"SELECT DISTINCT q.*,Teachers.Code As TeacherCode,Teachers.Name As TeacherName,\r\n                                    sub.AName SubjectName, c.AName ClassAName, c.EName ClassEName,\r\n                                    ms.Name SectionAName, ms.EName SectionEName\r\n                                    FROM Quizzes q INNER JOIN Coordinator_Rights t\r\n                                    ON q.SchoolID = t.SchoolID AND q.ClassID = t.ClassID AND q.SectionID = t.MainSectionID AND q.SubjectID = t.SubjectMID\r\n                                    left outer join Teachers ON q.TeacherID=Teachers.ID\r\n                                    left outer join Subjects sub ON q.SubjectID=sub.ID\r\n                                    LEFT OUTER JOIN Classes c ON q.ClassID = c.ID\r\n                                    LEFT OUTER JOIN MainSections ms ON q.SectionID = ms.ID\r\n                                    WHERE q.IsActive = 1 AND t.UserID = @UserID AND ISNULL(q.Approved,0)=0\r\n                                    ORDER BY q.ID DESC";

          cmd = new SqlCommand(strQuery, conn);
          cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
          rdr = cmd.ExecuteReader();
          // Rows are converted with the same date formatting as the gradebook listings, so quiz
          // date columns reach the client as day/month/year text.
          while (rdr.Read())
          {
            dict = new Dictionary<string, object>();
            for (int i = 0; i < rdr.FieldCount; i++)
            {
              var value = rdr.GetValue(i);
              if (value.GetType().Equals(DateTime.Now.GetType()))
              {
                value = String.Format("{0:dd/MM/yyyy}", value);
              }
              dict[rdr.GetName(i)] = value;
            }
            lst.Add(dict);
          }
          rdr.Close();
          conn.Close();
        }

        response.Result = lst;
      }
      catch (Exception ex)
      {
        Utils.handleException(ex, "1-qz-000001", response);
      }
      finally
      {
        Utils.disposeSQL(conn, cmd, rdr);
      }
      return Utils.json(response);
    }
    #endregion
  }
}
