/*
 * Saves a medical-card record, section-subject links and sub-subjects, deletes section subjects,
 * sub-subjects and online application forms, and lists rows from a teacher-absence query, each
 * through one SQL Server stored procedure. Every operation follows the same path: it checks the
 * session with authentication.AuthenticateUser, parses the Arg JSON string into a dictionary with
 * Utils.parseObject, copies typed values into SqlParameters, and runs the procedure on a
 * connection from Utils.getConnection(CONN_MAIN). It then serializes a Response with Utils.json.
 * Save and delete operations read one integer back with ExecuteScalar and treat any value below 1
 * as an error number, while the listing operation turns each result row into a dictionary. Caught
 * exceptions go to Utils.handleException with a code string, so the method still returns a
 * serialized Response.
 */
namespace WCF.Service
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.Web;
    using WCF.Service.jsonObj;

    public partial class GreetingService : IGreetingService
    {
        public Stream web_Save_MedicalCardHealthInfo(string Arg)
        {
            Response Response = new Response();
            // The session check runs before any parsing or database work, so an unauthenticated
            // call returns at once with a Response filled by Utils.handleSessionError and never
            // opens a connection.
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            // Declared before the try so the names exist for the whole method; the using block
            // below assigns the connection and disposes it when the block exits, whether normally
            // or through an exception.
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;
            try
            {
                // Arg is a JSON object string, and every later lookup reads from this dictionary
                // by key, so renaming a client field means renaming the key in the matching
                // getInt, getString or getBool call as well.
                Dictionary<string, object> Param = Utils.parseObject(Arg);
                
                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    //@ID ,
                    //@StudentID ,
                    //@Blood ,
                    //@Deseases ,
                    //@HealthProblems ,
                    //@Medicine ,
                    //@Allergy ,
                    //@Doctor ,
                    //@Tel ,
                    //@DentistName ,
                    //@DentistTel ,
                    //@Hospital ,
                    //@SpecialCare ,
                    //@IndependentUsingBathroom,
                    //@HealthDetails,
                    //@CurrentUser,
                    //@CurrentComputer


                    cmdSQL = new SqlCommand("web_Save_MedicalCardInfo", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // Parameters are bound by name for a stored procedure, so their order here
                    // need not follow the procedure's declaration, but each name must match a
                    // procedure parameter exactly.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Param, "StudentID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Blood", jsonObj.jsonObj.getString(Param, "Blood")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Deseases", jsonObj.jsonObj.getString(Param, "Deseases")));
                    cmdSQL.Parameters.Add(new SqlParameter("@HealthProblems", jsonObj.jsonObj.getString(Param, "HealthProblems")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Medicine", jsonObj.jsonObj.getString(Param, "Medicine")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Allergy", jsonObj.jsonObj.getString(Param, "Allergy")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Doctor", jsonObj.jsonObj.getString(Param, "Doctor")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Tel", jsonObj.jsonObj.getString(Param, "Tel")));
                    cmdSQL.Parameters.Add(new SqlParameter("@DentistName", jsonObj.jsonObj.getString(Param, "DentistName")));
                    cmdSQL.Parameters.Add(new SqlParameter("@DentistTel", jsonObj.jsonObj.getString(Param, "DentistTel")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Hospital", jsonObj.jsonObj.getString(Param, "Hospital")));
                    // These two fields are read with getBool, so SqlParameter infers a bit type
                    // for them, while the surrounding health fields all go in as strings.
                    cmdSQL.Parameters.Add(new SqlParameter("@SpecialCare", jsonObj.jsonObj.getBool(Param, "SpecialCare")));
                    cmdSQL.Parameters.Add(new SqlParameter("@IndependentUsingBathroom", jsonObj.jsonObj.getBool(Param, "IndependentUsingBathroom")));
                    cmdSQL.Parameters.Add(new SqlParameter("@HealthDetails", jsonObj.jsonObj.getString(Param, "HealthDetails")));
                    // The acting user comes from Utils.getCurrentUser on the server side rather
                    // than from the request, while CurrentComputer in this method is taken from
                    // the request fields.
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer", jsonObj.jsonObj.getString(Param, "CurrentComputer")));
                    // The connection is opened only after all parameters are attached, so it stays
                    // open just for the single ExecuteScalar call.
                    conSQL.Open();
                    // ExecuteScalar yields the first column of the first row the procedure
                    // selects; ToString and int.Parse turn it into an int. If no row is selected
                    // the scalar is null and ToString throws, and a non-numeric value makes
                    // int.Parse throw; both end in the catch below.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();

                    
                    // Zero and negative results count as failures: a returned -3 gives Error true,
                    // ErrorNumber -3 and Result -3, while a returned 42 only sets Result to 42 and
                    // leaves Error as the Response was constructed.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }
                }



            }
            catch (Exception e)
            {
                // Any exception from parsing, parameter building, the database call or int.Parse
                // reaches here; handleException gets the same Response object, so the JSON
                // returned below reflects whatever it records.
                Utils.handleException(e, "1-Hel-50000", Response);
            }


            // Reached after both success and a handled exception, so this path always hands the
            // client a serialized Response.
            return Utils.json(Response);
            
        }
        /// <summary>
        /// Sends one section-subject record to web_Save_Section_Subject, covering the IGCSE,
        /// ministry-table and classification flags, averaging, eight position values, two mark
        /// averages, two teachers with types, sub-subject details, scheduling values and a marks
        /// scale. The procedure's returned integer becomes the result.
        /// </summary>
        public Stream web_saveSectionSubject(string Arg)
        {
            //{ "ID": "", +
            //"ClassID": "", +
            //"SectionID": "", +
            //"SubjectID": "", +
            //"IncludeInIGCSE": "" , +
            //"IncludeInMinistryTable": "", +
            //"IncludeInClassification": "", +
            //"SchoolID": "", +
            //"includedInAvg": "", +
            //"position1": "", +
            //"position2": "", +
            //"position3": "", +
            //"position4": "", +
            //"position5": "", +
            //"position6": "", +
            //"position7": "", +
            //"position8": "" , +
            //"markAvg1": "" , +
            //"markAvg2": "" , 
            //"TeacherID": "", "TeacherID2": "", 
            //"TeacherIDType": "", "TeacherID2Type": "", 
            //"HasSubSubjects": "" 
            //"StrDetails": "" 
            //"DeletedItems": "" 
            //"BufferTime": "" 
            //"CourseDuration": "" 
            //"CourseLocation": "" 
            //"ClassCapacity": "" 
            //"WeekFrequency": "" 
            //"DayFrequency": "" 
            //"CourseDayOrder": "" 
            //"MarksScalesID": "" ,
            //"AllowDuplicate": ""

            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            // Kept outside the try so the finally block can pass both objects to Utils.disposeSQL
            // even when an exception interrupts the using block.
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    cmdSQL = new SqlCommand("web_Save_Section_Subject", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // IDs for the record, class, section, subject and school are read as integers;
                    // the record ID is passed through unchanged and its meaning is left to the
                    // procedure.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID",  jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Param, "ClassID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Param, "SectionID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Param, "SubjectID")));
                    // The three Include flags are booleans, whereas includedInAvg a few lines
                    // below is read with getInt and sent as an integer, so it does not share their
                    // bit type.
                    cmdSQL.Parameters.Add(new SqlParameter("@IncludeInIGCSE", jsonObj.jsonObj.getBool(Param, "IncludeInIGCSE")));
                    cmdSQL.Parameters.Add(new SqlParameter("@IncludeInMinistryTable", jsonObj.jsonObj.getBool(Param, "IncludeInMinistryTable")));
                    cmdSQL.Parameters.Add(new SqlParameter("@IncludeInClassification", jsonObj.jsonObj.getBool(Param, "IncludeInClassification")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Param, "SchoolID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@includedInAvg",  jsonObj.jsonObj.getInt(Param, "includedInAvg")));
                    // The eight position values and the two mark averages are all passed as
                    // strings, so any numeric meaning they carry is interpreted by the procedure,
                    // not here.
                    cmdSQL.Parameters.Add(new SqlParameter("@position1", jsonObj.jsonObj.getString(Param, "position1")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position2", jsonObj.jsonObj.getString(Param, "position2")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position3", jsonObj.jsonObj.getString(Param, "position3")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position4", jsonObj.jsonObj.getString(Param, "position4")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position5", jsonObj.jsonObj.getString(Param, "position5")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position6", jsonObj.jsonObj.getString(Param, "position6")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position7", jsonObj.jsonObj.getString(Param, "position7")));
                    cmdSQL.Parameters.Add(new SqlParameter("@position8", jsonObj.jsonObj.getString(Param, "position8")));
                    cmdSQL.Parameters.Add(new SqlParameter("@markAvg1", jsonObj.jsonObj.getString(Param, "markAvg1")));
                    cmdSQL.Parameters.Add(new SqlParameter("@markAvg2", jsonObj.jsonObj.getString(Param, "markAvg2")));

                    // Each of the two teacher IDs has a matching type field, and all four are read
                    // as integers and sent together.
                    cmdSQL.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Param, "TeacherID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@TeacherID2", jsonObj.jsonObj.getInt(Param, "TeacherID2")));
                    cmdSQL.Parameters.Add(new SqlParameter("@TeacherIDType", jsonObj.jsonObj.getInt(Param, "TeacherIDType")));
                    cmdSQL.Parameters.Add(new SqlParameter("@TeacherID2Type", jsonObj.jsonObj.getInt(Param, "TeacherID2Type")));
                    cmdSQL.Parameters.Add(new SqlParameter("@HasSubSubjects", jsonObj.jsonObj.getBool(Param, "HasSubSubjects")));
                    // The request key StrDetails is sent as @Details, so the JSON field and the
                    // procedure parameter have different names and must be changed separately;
                    // DeletedItems is likewise passed through as one string.
                    cmdSQL.Parameters.Add(new SqlParameter("@Details", jsonObj.jsonObj.getString(Param, "StrDetails")));
                    cmdSQL.Parameters.Add(new SqlParameter("@DeletedItems", jsonObj.jsonObj.getString(Param, "DeletedItems")));
                    // BufferTime, CourseDuration and CourseLocation go in as strings while
                    // ClassCapacity, WeekFrequency, DayFrequency and CourseDayOrder go in as
                    // integers; the getter chosen here fixes the SQL type SqlParameter infers.
                    cmdSQL.Parameters.Add(new SqlParameter("@BufferTime", jsonObj.jsonObj.getString(Param, "BufferTime")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CourseDuration", jsonObj.jsonObj.getString(Param, "CourseDuration")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CourseLocation", jsonObj.jsonObj.getString(Param, "CourseLocation")));
                    cmdSQL.Parameters.Add(new SqlParameter("@ClassCapacity", jsonObj.jsonObj.getInt(Param, "ClassCapacity")));
                    cmdSQL.Parameters.Add(new SqlParameter("@WeekFrequency", jsonObj.jsonObj.getInt(Param, "WeekFrequency")));
                    cmdSQL.Parameters.Add(new SqlParameter("@DayFrequency", jsonObj.jsonObj.getInt(Param, "DayFrequency")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CourseDayOrder", jsonObj.jsonObj.getInt(Param, "CourseDayOrder")));
                    cmdSQL.Parameters.Add(new SqlParameter("@MarksScalesID", jsonObj.jsonObj.getInt(Param, "MarksScalesID")));
                    // MultiSectionsIDs is passed as a single string; this method neither splits it
                    // nor checks its contents.
                    cmdSQL.Parameters.Add(new SqlParameter("@MultiSectionsIDs", jsonObj.jsonObj.getString(Param, "MultiSectionsIDs")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer",  ""));
                    // The request key AllowDuplicate becomes @AllowDuplicateName and is read as an
                    // integer, the same mapping the sub-subject and after-edit-mark saves use.
                    cmdSQL.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getInt(Param, "AllowDuplicate") ));
                    conSQL.Open();
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    // The returned integer serves as ErrorNumber when it is below 1 and as Result
                    // either way, so callers read both outcomes from the same value.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }
                }

            }
            catch (Exception e)
            {
                // Failures in this method are reported to Utils.handleException under the code
                // string below, together with the exception and the Response.
                Utils.handleException(e, "3-sisdef-50027", Response);
            }
            finally
            {
                // Runs after success and after a caught exception. If parseObject threw, conSQL
                // and cmdSQL are both still null here; otherwise the connection has already been
                // through the using block's disposal.
                Utils.disposeSQL(conSQL, cmdSQL, null);
                
            }
            return Utils.json(Response);
        }
        /// <summary>
        /// Sends one sub-subject record, consisting of its ID, code, the AName and ACaption pair,
        /// the EName and ECaption pair and order text, to web_Save_SubSubjects and returns the
        /// procedure's integer under the below-1 failure rule.
        /// </summary>
        public Stream web_saveSubSubjects(string Arg)
        {
            //Arg :
            //{ "ID": "",
            //"Code": "" , "AName": "",
            //"ACaption": "", "EName": "",
            //"ECaption": "",
            //"OrderNoText": "" ,
            //"AllowDuplicate": "" 

            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    cmdSQL = new SqlCommand("web_Save_SubSubjects", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // Only the ID is typed as an integer; every descriptive field, OrderNoText
                    // included, is sent as a string, so any ordering it encodes is handled by the
                    // procedure.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@Code", jsonObj.jsonObj.getString(Param, "Code")));
                    cmdSQL.Parameters.Add(new SqlParameter("@AName", jsonObj.jsonObj.getString(Param, "AName")));
                    cmdSQL.Parameters.Add(new SqlParameter("@ACaption", jsonObj.jsonObj.getString(Param, "ACaption")));
                    cmdSQL.Parameters.Add(new SqlParameter("@EName", jsonObj.jsonObj.getString(Param, "EName")));
                    cmdSQL.Parameters.Add(new SqlParameter("@ECaption", jsonObj.jsonObj.getString(Param, "ECaption")));
                    cmdSQL.Parameters.Add(new SqlParameter("@OrderNoText", jsonObj.jsonObj.getString(Param, "OrderNoText")));
                    // The user again comes from the server side, so a client cannot choose whose
                    // name is recorded.
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser",  Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    // The duplicate-name switch is sent as an integer under @AllowDuplicateName,
                    // so the client key and the parameter name differ.
                    cmdSQL.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getInt(Param, "AllowDuplicate")));
                    conSQL.Open();
                    // Same scalar contract as the other saves: the procedure must select a numeric
                    // value, or the parse throws into the catch.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }

                }

            }
            catch (Exception e)
            {
                // Exceptions from this method are reported with the code string below.
                Utils.handleException(e, "3-sisdef-50021", Response);
            }
            finally
            {
                // cmdSQL is still null here if the failure came before the command was created, so
                // disposeSQL can receive a null command.
                Utils.disposeSQL(conSQL, cmdSQL, null);
                 
            }
            return Utils.json(Response);
        }
        /// <summary>
        /// Deletes one sub-subject by ID through web_Delete_SubSubjects; besides the ID, only the
        /// current user and a fixed CurrentComputer value are sent.
        /// </summary>
        public Stream web_deleteSubSubjects(string Arg)
        {
            //Arg :
            //{ "ID": "";

            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {

                    cmdSQL = new SqlCommand("web_Delete_SubSubjects", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // The ID is the only request field read, so the rest of the Arg object is
                    // ignored.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conSQL.Open();
                    // Even this delete reads a scalar back, so the procedure has to select a
                    // value. If it selects no row, ExecuteScalar returns null and the ToString
                    // call throws into the catch.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    // For example, a returned 0 marks the delete as failed with ErrorNumber 0, and
                    // a returned 7 is reported as Result 7.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }

                }

            }
            catch (Exception e)
            {
                // Failures are reported under the code string below.
                Utils.handleException(e, "3-sisdef-50022", Response);
            }
            finally
            {
                // Cleanup runs whether or not the delete succeeded.
                Utils.disposeSQL(conSQL, cmdSQL, null);
                
            }
            return Utils.json(Response);
        }
        /// <summary>
        /// Sends a reduced section-subject record of class, section, subject, school, term and
        /// includedInAvg to web_Save_Section_SubjectAfterEditMark. Unlike web_saveSectionSubject it
        /// carries a Term value and none of the position, teacher or scheduling fields.
        /// </summary>
        public Stream web_saveSectionSubjectAfterEditMark(string Arg)
        {
            //{ "ID": "", "ClassID": "", "SectionID": "", 
            //"SubjectID": "", "SchoolID": "", "Term": "",
            //"includedInAvg": "" 
            //"AllowDuplicate": "" 

            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    cmdSQL = new SqlCommand("web_Save_Section_SubjectAfterEditMark", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Param, "ClassID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Param, "SectionID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Param, "SubjectID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Param, "SchoolID")));
                    // Term is read as an integer and is the one field here that the full
                    // section-subject save does not send.
                    cmdSQL.Parameters.Add(new SqlParameter("@Term", jsonObj.jsonObj.getInt(Param, "Term")));
                    cmdSQL.Parameters.Add(new SqlParameter("@includedInAvg", jsonObj.jsonObj.getInt(Param, "includedInAvg")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser",  Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer",  ""));
                    // The duplicate-name switch uses the same AllowDuplicate to
                    // @AllowDuplicateName mapping as the full save.
                    cmdSQL.Parameters.Add(new SqlParameter("@AllowDuplicateName", jsonObj.jsonObj.getInt(Param, "AllowDuplicate")));
                    conSQL.Open();
                    // The integer selected by the procedure becomes both the success value and the
                    // error number.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    // Values below 1 mark the call as failed.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }
                }

            }
            catch (Exception e)
            {
                // Exceptions are reported under the code string below.
                Utils.handleException(e, "3-sisdef-50027", Response);
            }
            finally
            {
                // The finally block releases the connection and command on every exit after the
                // session check.
                Utils.disposeSQL(conSQL, cmdSQL, null);
                
            }
            return Utils.json(Response);
        }
        /// <summary>
        /// Deletes one section-subject link by ID through Delete_Section_Subject, a procedure whose
        /// name lacks the web_ prefix the other operations use, and returns its integer under the
        /// below-1 failure rule.
        /// </summary>
        public Stream web_deleteSectionSubject(string Arg)
        {
            // Arg :
            //{ "ID": "" 
            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {

                    cmdSQL = new SqlCommand("Delete_Section_Subject", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // Only the ID is read from the request.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conSQL.Open();
                    // The procedure must select a numeric value even for a delete, or int.Parse or
                    // the null scalar raises an exception into the catch.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    // A returned -1, for instance, yields Error true, ErrorNumber -1 and Result
                    // -1.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }
                }

            }
            catch (Exception e)
            {
                // Failures here are reported under the code string below.
                Utils.handleException(e, "3-sisdef-50028", Response);
            }
            finally
            {
                // Runs on both success and failure paths.
                Utils.disposeSQL(conSQL, cmdSQL, null);
                
            }
            return Utils.json(Response);
        }
        /// <summary>
        /// Deletes one online application form by ID through
        /// web_Delete_StudentOnlineApplicationForm and returns the procedure's integer, with values
        /// below 1 reported as errors.
        /// </summary>
        public Stream web_deleteStudentApplicationForm(string Arg)
        {
            Response Response = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Response);
                return Utils.json(Response);
            }
            SqlConnection conSQL = null;
            SqlCommand cmdSQL = null;

            try
            {
                Dictionary<string, object> Param = Utils.parseObject(Arg);

                // Declare SqlCommand
                cmdSQL = null;

                // Declare SqlConnection
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    // Declare SqlParameter

                    // @ID INT

                    cmdSQL = new SqlCommand("web_Delete_StudentOnlineApplicationForm", conSQL);
                    cmdSQL.CommandType = CommandType.StoredProcedure;
                    // The ID is the only request field used, and the user again comes from
                    // Utils.getCurrentUser.
                    cmdSQL.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Param, "ID")));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
                    cmdSQL.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
                    conSQL.Open();
                    // The scalar must be numeric; a null or non-numeric result throws into the
                    // catch below.
                    int ID = int.Parse(cmdSQL.ExecuteScalar().ToString());
                    conSQL.Close();
                    // Zero and negative results are copied into ErrorNumber and Result with Error
                    // set.
                    if (ID < 1)
                    {
                        Response.Error = true;
                        Response.ErrorNumber = ID;
                        Response.Result = ID;
                    }
                    else
                    {
                        Response.Result = ID;
                    }
                }


            }
            catch (Exception e)
            {
                // Exceptions are reported under the code string below.
                Utils.handleException(e, "3-sisdef-50084", Response);
            }


            // The connection was released by the using block before this point, whichever way the
            // try ended.
            return Utils.json(Response);



        }
        /// <summary>
        /// Runs web_Get_TeachersNotTakenAbsence with school, key stage, class, section, teacher,
        /// date-range, day and two ClassNo filters, and returns one dictionary per result row of
        /// teacher, section, class, key stage, school, branch, subject, ClassNo and time columns.
        /// </summary>
        public Stream web_getTeachersNotTakenAbsence(string Parameters)
        {
            Response Result = new Response();
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(Result);
                return Utils.json(Result);
            }
            Dictionary<string, object> Param = Utils.parseObject(Parameters);
            // The list starts empty and stays empty when the procedure returns no rows, so Result
            // then holds an empty list rather than an error.
            List<object> list = new List<object>();
            Dictionary<string, object> item = null;
            SqlConnection conSQL = null;
            SqlDataReader dr = null;
            SqlCommand cmd = null;
            try
            {
                using (conSQL = Utils.getConnection(CONN_MAIN))
                {
                    // Here the connection is opened before the command is built; the order is
                    // harmless as long as it is open before ExecuteReader.
                    conSQL.Open();
                    //@SchoolID
                    //@KeyStageID
                    //@ClassID
                    //@SectionID
                    //@TeacherID
                    //@FromDate
                    //@ToDate
                    //@Day
                    //@ClassNo
                    //@ClassNo2
                    //@UserID
                    string SP = "web_Get_TeachersNotTakenAbsence";
                    cmd = new SqlCommand(SP, conSQL);
                    cmd.CommandType = CommandType.StoredProcedure;

                    //Add Params
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Param, "SchoolID")));
                    // All ID filters are read as integers, so each is sent as an int parameter.
                    cmd.Parameters.Add(new SqlParameter("@KeyStageID", jsonObj.jsonObj.getInt(Param, "KeyStageID")));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Param, "ClassID")));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Param, "SectionID")));
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Param, "TeacherID")));
                    // FromDate and ToDate are passed as strings with no parsing in this method, so
                    // their format must be one the procedure's parameters accept.
                    cmd.Parameters.Add(new SqlParameter("@FromDate", jsonObj.jsonObj.getString(Param, "FromDate")));
                    cmd.Parameters.Add(new SqlParameter("@ToDate", jsonObj.jsonObj.getString(Param, "ToDate")));
                    // Day, ClassNo and ClassNo2 are integers; the two ClassNo values are sent as
                    // separate parameters.
                    cmd.Parameters.Add(new SqlParameter("@Day", jsonObj.jsonObj.getInt(Param, "Day")));
                    cmd.Parameters.Add(new SqlParameter("@ClassNo", jsonObj.jsonObj.getInt(Param, "ClassNo")));
                    cmd.Parameters.Add(new SqlParameter("@ClassNo2", jsonObj.jsonObj.getInt(Param, "ClassNo2")));
                    // The current user goes in under @UserID here, not the @CurrentUser name the
                    // save and delete operations use.
                    cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));

                    // Execute Reader
                    dr = cmd.ExecuteReader();

                    // Read Results
                    while (dr.Read())
                    {
                        // A fresh dictionary per row is required because each one is stored in the
                        // list; reusing one object would leave every entry showing the last row's
                        // values.
                        item = new Dictionary<string, object>();
                        // Each value is read by column name, so these strings must match the
                        // columns the procedure returns; most output keys repeat the column name.
                        item["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID");
                        item["TeacherCode"] = jsonObj.jsonObj.getString(dr, "TeacherCode");
                        item["TeacherName"] = jsonObj.jsonObj.getString(dr, "TeacherName");
                        item["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID");
                        item["SectionCode"] = jsonObj.jsonObj.getString(dr, "SectionCode");
                        item["SectionName"] = jsonObj.jsonObj.getString(dr, "SectionName");
                        item["SectionEName"] = jsonObj.jsonObj.getString(dr, "SectionEName");
                        item["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID");
                        item["ClassCode"] = jsonObj.jsonObj.getString(dr, "ClassCode");
                        item["ClassName"] = jsonObj.jsonObj.getString(dr, "ClassName");
                        item["ClassEName"] = jsonObj.jsonObj.getString(dr, "ClassEName");
                        item["ClassAliasAName"] = jsonObj.jsonObj.getString(dr, "ClassAliasAName");
                        item["ClassAliasEName"] = jsonObj.jsonObj.getString(dr, "ClassAliasEName");
                        item["KeyStageID"] = jsonObj.jsonObj.getInt(dr, "KeyStageID");
                        item["KeyStageCode"] = jsonObj.jsonObj.getString(dr, "KeyStageCode");
                        item["KeyStageName"] = jsonObj.jsonObj.getString(dr, "KeyStageName");
                        item["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID");
                        item["SchoolCode"] = jsonObj.jsonObj.getString(dr, "SchoolCode");
                        item["SchoolName"] = jsonObj.jsonObj.getString(dr, "SchoolName");
                        // The output key is Branch while the column read is branch, so the JSON
                        // key and the column name differ in case.
                        item["Branch"] = jsonObj.jsonObj.getString(dr, "branch");
                        item["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID");
                        item["SubjectCode"] = jsonObj.jsonObj.getString(dr, "SubjectCode");
                        item["SubjectName"] = jsonObj.jsonObj.getString(dr, "SubjectName");
                        item["SubjectEName"] = jsonObj.jsonObj.getString(dr, "SubjectEName");
                        // FromTime and ToTime are read with getString, so the client receives them
                        // as text, not as time values.
                        item["ClassNo"] = jsonObj.jsonObj.getInt(dr, "ClassNo");
                        item["ClassNoName"] = jsonObj.jsonObj.getString(dr, "ClassNoName");
                        item["ClassNoEName"] = jsonObj.jsonObj.getString(dr, "ClassNoEName");
                        item["FromTime"] = jsonObj.jsonObj.getString(dr, "FromTime");
                        item["ToTime"] = jsonObj.jsonObj.getString(dr, "ToTime");
                        list.Add(item);
                    }
                    // The reader is closed before the connection because an open SqlDataReader
                    // keeps that connection busy.
                    dr.Close();
                    conSQL.Close();
                }
                // Result is set only after every row has been read, so a failure partway through
                // never attaches a partial list; handleException fills the Response instead.
                Result.Result = list;
            }
            catch (Exception e)
            {
                // Exceptions from the query or from reading rows are reported under the code
                // string below.
                Utils.handleException(e, "2-sis-10004", Result);
            }
            finally
            {
                // The reader is handed over too; it is still null if the failure came before
                // ExecuteReader.
                Utils.disposeSQL(conSQL, cmd, dr);

            }


            // Returns the serialized Response holding either the row list or the error details.
            return Utils.json(Result);
        }

    }
}
