/*
 * Returns a teacher's weekly section and subject schedule as JSON built from the rows of one
 * stored procedure. The caller is authenticated first, and a failed check returns the
 * session-error response without touching the database. Otherwise the request arguments are parsed
 * and two of them are passed to the procedure as parameters. Each result row becomes one flat
 * dictionary of 211 keys: eight repeated slot groups of 26 fields each, plus three day fields. The
 * list of dictionaries is placed on the shared Response object and serialized, and any exception
 * is routed into that same Response instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web.Script.Serialization;
using System.Web;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel;
using WCF.Service.jsonObj;

namespace WCF.Service {
    public partial class GreetingService : IGreetingService {

        /// <summary>
        /// Service operation returning a Stream rather than a typed object, so the JSON body
        /// produced by Utils.json is what reaches the client. Args is the raw request text and is
        /// only parsed after the authentication check passes. On success Result holds one
        /// dictionary per procedure row. With zero rows Result is an empty list, not null. On an
        /// exception Result is left unset here and the response carries whatever the exception
        /// handler wrote into it.
        /// </summary>
        public Stream getSectionSubjectScheduleWeekly(string Args)
        {
            // A single Response instance carries the outcome of every path: session failure,
            // success and exception. Each return serializes this same object.
            Response response = new Response();
            // Authentication runs before any argument parsing or connection opening. An
            // unauthenticated call therefore costs no database round trip, and malformed Args
            // never gets parsed.
            if (!authentication.AuthenticateUser(""))
            {
                // The session-error details are written into the response object, not thrown. The
                // early return on the next line depends on that.
                Utils.handleSessionError(response);
                // Returns immediately, so the try/finally below never runs on this path. That is
                // fine because no connection, command or reader exists yet.
                return Utils.json(response);
            }
            // Accumulates one dictionary per reader row. It is assigned to response.Result only
            // after the whole read completes, so a partial list is never published if reading
            // fails midway.
            List<object> rows = new List<object>();
            // Declared outside the loop but given a new dictionary on every iteration. rows stores
            // references, so reusing one dictionary would leave every list entry pointing at the
            // values of the last row read.
            Dictionary<string, object> row = null;
            // The connection, command and reader are declared before the try so the finally block
            // can still reach them when an exception interrupts the try body at any step.
            SqlConnection conn = null;
            SqlDataReader reader = null;
            SqlCommand cmd = null;

            try {
                // Parsing happens inside the try. Malformed Args text therefore ends up in the
                // exception handler and becomes an error response, not an unhandled fault.
                Dictionary<string, object> _args = Utils.parseObject(Args);

                // The using block disposes the connection when the block exits, including when a
                // read throws. The finally below also receives conn, so disposal is attempted on
                // both paths.
                using (conn = Utils.getConnection(GreetingService.CONN_MAIN)) {
                    conn.Open();
                    // The command text is a stored procedure name, not a SQL statement. This only
                    // works because CommandType is set to StoredProcedure two lines below.
                    string SQL = "web_Get_SectionSubjectScheduleWeekly";
                    cmd = new SqlCommand(SQL, conn);
                    // Without this setting, SqlCommand would treat the name as ad-hoc text and the
                    // named parameters would not bind as procedure arguments.
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The procedure's @TeacherID is filled from the argument key UserID, not a key
                    // named TeacherID. A client that sends only TeacherID gets the fallback value
                    // 0 passed here.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(_args, "UserID", 0)));
                    // AbsenceDate is passed through as text exactly as the client sent it, with an
                    // empty string as the fallback. Any date interpretation happens on the
                    // database side, not in this method.
                    cmd.Parameters.Add(new SqlParameter("@AbsenceDate", jsonObj.jsonObj.getString(_args, "AbsenceDate", "")));

                    // Opens a forward-only reader over the procedure's first result set. Each
                    // field below is read from the current row only.
                    reader = cmd.ExecuteReader();
                    // Each Read advances one row. For example, a procedure returning 5 rows
                    // produces 5 dictionaries in rows, each with the same 211 keys.
                    while (reader.Read()) {
                        row = new Dictionary<string, object>();
                        // First of eight slot groups. This unsuffixed group is followed by groups
                        // suffixed 2 through 8, and each has the same 26 fields in the same order.
                        // Integer fields use getInt with fallback 0 and all other fields use
                        // getString with fallback "". The JSON key matches the column name except
                        // for Branch.
                        row["SectionID"] = jsonObj.jsonObj.getInt(reader, "SectionID", 0);
                        row["SectionCode"] = jsonObj.jsonObj.getString(reader, "SectionCode", "");
                        row["SectionName"] = jsonObj.jsonObj.getString(reader, "SectionName", "");
                        row["SectionEName"] = jsonObj.jsonObj.getString(reader, "SectionEName", "");
                        row["ClassID"] = jsonObj.jsonObj.getInt(reader, "ClassID", 0);
                        row["ClassCode"] = jsonObj.jsonObj.getString(reader, "ClassCode", "");
                        row["ClassName"] = jsonObj.jsonObj.getString(reader, "ClassName", "");
                        row["ClassEName"] = jsonObj.jsonObj.getString(reader, "ClassEName", "");
                        // The alias columns are copied as plain strings like the other name
                        // fields. A slot with no alias yields the fallback "", not null.
                        row["ClassAliasAName"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName", "");
                        row["ClassAliasEName"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName", "");
                        row["KeyStageID"] = jsonObj.jsonObj.getInt(reader, "KeyStageID", 0);
                        row["KeyStageCode"] = jsonObj.jsonObj.getString(reader, "KeyStageCode", "");
                        row["KeyStageName"] = jsonObj.jsonObj.getString(reader, "KeyStageName", "");
                        row["SchoolID"] = jsonObj.jsonObj.getInt(reader, "SchoolID", 0);
                        row["SchoolCode"] = jsonObj.jsonObj.getString(reader, "SchoolCode", "");
                        row["SchoolName"] = jsonObj.jsonObj.getString(reader, "SchoolName", "");
                        // The JSON key is Branch, but the column read is lowercase branch. The
                        // same mapping repeats for branch2 through branch8, so renaming the column
                        // and renaming the output key are separate edits.
                        row["Branch"] = jsonObj.jsonObj.getString(reader, "branch", "");
                        row["SubjectID"] = jsonObj.jsonObj.getInt(reader, "SubjectID", 0);
                        row["SubjectCode"] = jsonObj.jsonObj.getString(reader, "SubjectCode", "");
                        row["SubjectName"] = jsonObj.jsonObj.getString(reader, "SubjectName", "");
                        row["SubjectEName"] = jsonObj.jsonObj.getString(reader, "SubjectEName", "");
                        row["SubjectColor"] = jsonObj.jsonObj.getString(reader, "SubjectColor", "");
                        // The student and absence totals are read with getString, not getInt.
                        // Clients therefore receive them as JSON strings, and the fallback is ""
                        // rather than 0.
                        row["TotalStudents"] = jsonObj.jsonObj.getString(reader, "TotalStudents", "");
                        row["TotalOfAbsences"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences", "");
                        // Times are copied as text with no parsing or formatting here. The client
                        // sees whatever representation the reader value converts to.
                        row["FromTime"] = jsonObj.jsonObj.getString(reader, "FromTime", "");
                        row["ToTime"] = jsonObj.jsonObj.getString(reader, "ToTime", "");
                        // Start of slot group 2. Its 26 fields mirror group 1 with a 2 suffix on
                        // both the column name and the JSON key, so a field added to one group has
                        // to be added to all eight to keep rows uniform.
                        row["SectionID2"] = jsonObj.jsonObj.getInt(reader, "SectionID2", 0);
                        row["SectionCode2"] = jsonObj.jsonObj.getString(reader, "SectionCode2", "");
                        row["SectionName2"] = jsonObj.jsonObj.getString(reader, "SectionName2", "");
                        row["SectionEName2"] = jsonObj.jsonObj.getString(reader, "SectionEName2", "");
                        row["ClassID2"] = jsonObj.jsonObj.getInt(reader, "ClassID2", 0);
                        row["ClassCode2"] = jsonObj.jsonObj.getString(reader, "ClassCode2", "");
                        row["ClassName2"] = jsonObj.jsonObj.getString(reader, "ClassName2", "");
                        row["ClassEName2"] = jsonObj.jsonObj.getString(reader, "ClassEName2", "");
                        row["ClassAliasAName2"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName2", "");
                        row["ClassAliasEName2"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName2", "");
                        row["KeyStageID2"] = jsonObj.jsonObj.getInt(reader, "KeyStageID2", 0);
                        row["KeyStageCode2"] = jsonObj.jsonObj.getString(reader, "KeyStageCode2", "");
                        row["KeyStageName2"] = jsonObj.jsonObj.getString(reader, "KeyStageName2", "");
                        row["SchoolID2"] = jsonObj.jsonObj.getInt(reader, "SchoolID2", 0);
                        row["SchoolCode2"] = jsonObj.jsonObj.getString(reader, "SchoolCode2", "");
                        row["SchoolName2"] = jsonObj.jsonObj.getString(reader, "SchoolName2", "");
                        // The lowercase branch2 column feeds the capitalized Branch2 key, matching
                        // the slot 1 pattern.
                        row["Branch2"] = jsonObj.jsonObj.getString(reader, "branch2", "");
                        row["SubjectID2"] = jsonObj.jsonObj.getInt(reader, "SubjectID2", 0);
                        row["SubjectCode2"] = jsonObj.jsonObj.getString(reader, "SubjectCode2", "");
                        row["SubjectName2"] = jsonObj.jsonObj.getString(reader, "SubjectName2", "");
                        row["SubjectEName2"] = jsonObj.jsonObj.getString(reader, "SubjectEName2", "");
                        row["SubjectColor2"] = jsonObj.jsonObj.getString(reader, "SubjectColor2", "");
                        row["TotalStudents2"] = jsonObj.jsonObj.getString(reader, "TotalStudents2", "");
                        row["TotalOfAbsences2"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences2", "");
                        row["FromTime2"] = jsonObj.jsonObj.getString(reader, "FromTime2", "");
                        row["ToTime2"] = jsonObj.jsonObj.getString(reader, "ToTime2", "");
                        // Slot group 3 repeats the same 26-field layout with the suffix 3.
                        row["SectionID3"] = jsonObj.jsonObj.getInt(reader, "SectionID3", 0);
                        row["SectionCode3"] = jsonObj.jsonObj.getString(reader, "SectionCode3", "");
                        row["SectionName3"] = jsonObj.jsonObj.getString(reader, "SectionName3", "");
                        row["SectionEName3"] = jsonObj.jsonObj.getString(reader, "SectionEName3", "");
                        row["ClassID3"] = jsonObj.jsonObj.getInt(reader, "ClassID3", 0);
                        row["ClassCode3"] = jsonObj.jsonObj.getString(reader, "ClassCode3", "");
                        row["ClassName3"] = jsonObj.jsonObj.getString(reader, "ClassName3", "");
                        row["ClassEName3"] = jsonObj.jsonObj.getString(reader, "ClassEName3", "");
                        row["ClassAliasAName3"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName3", "");
                        row["ClassAliasEName3"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName3", "");
                        row["KeyStageID3"] = jsonObj.jsonObj.getInt(reader, "KeyStageID3", 0);
                        row["KeyStageCode3"] = jsonObj.jsonObj.getString(reader, "KeyStageCode3", "");
                        row["KeyStageName3"] = jsonObj.jsonObj.getString(reader, "KeyStageName3", "");
                        row["SchoolID3"] = jsonObj.jsonObj.getInt(reader, "SchoolID3", 0);
                        row["SchoolCode3"] = jsonObj.jsonObj.getString(reader, "SchoolCode3", "");
                        row["SchoolName3"] = jsonObj.jsonObj.getString(reader, "SchoolName3", "");
                        row["Branch3"] = jsonObj.jsonObj.getString(reader, "branch3", "");
                        row["SubjectID3"] = jsonObj.jsonObj.getInt(reader, "SubjectID3", 0);
                        row["SubjectCode3"] = jsonObj.jsonObj.getString(reader, "SubjectCode3", "");
                        row["SubjectName3"] = jsonObj.jsonObj.getString(reader, "SubjectName3", "");
                        row["SubjectEName3"] = jsonObj.jsonObj.getString(reader, "SubjectEName3", "");
                        row["SubjectColor3"] = jsonObj.jsonObj.getString(reader, "SubjectColor3", "");
                        row["TotalStudents3"] = jsonObj.jsonObj.getString(reader, "TotalStudents3", "");
                        row["TotalOfAbsences3"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences3", "");
                        row["FromTime3"] = jsonObj.jsonObj.getString(reader, "FromTime3", "");
                        row["ToTime3"] = jsonObj.jsonObj.getString(reader, "ToTime3", "");
                        // Slot group 4 repeats the same layout with the suffix 4.
                        row["SectionID4"] = jsonObj.jsonObj.getInt(reader, "SectionID4", 0);
                        row["SectionCode4"] = jsonObj.jsonObj.getString(reader, "SectionCode4", "");
                        row["SectionName4"] = jsonObj.jsonObj.getString(reader, "SectionName4", "");
                        row["SectionEName4"] = jsonObj.jsonObj.getString(reader, "SectionEName4", "");
                        row["ClassID4"] = jsonObj.jsonObj.getInt(reader, "ClassID4", 0);
                        row["ClassCode4"] = jsonObj.jsonObj.getString(reader, "ClassCode4", "");
                        row["ClassName4"] = jsonObj.jsonObj.getString(reader, "ClassName4", "");
                        row["ClassEName4"] = jsonObj.jsonObj.getString(reader, "ClassEName4", "");
                        row["ClassAliasAName4"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName4", "");
                        row["ClassAliasEName4"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName4", "");
                        row["KeyStageID4"] = jsonObj.jsonObj.getInt(reader, "KeyStageID4", 0);
                        row["KeyStageCode4"] = jsonObj.jsonObj.getString(reader, "KeyStageCode4", "");
                        row["KeyStageName4"] = jsonObj.jsonObj.getString(reader, "KeyStageName4", "");
                        row["SchoolID4"] = jsonObj.jsonObj.getInt(reader, "SchoolID4", 0);
                        row["SchoolCode4"] = jsonObj.jsonObj.getString(reader, "SchoolCode4", "");
                        row["SchoolName4"] = jsonObj.jsonObj.getString(reader, "SchoolName4", "");
                        row["Branch4"] = jsonObj.jsonObj.getString(reader, "branch4", "");
                        row["SubjectID4"] = jsonObj.jsonObj.getInt(reader, "SubjectID4", 0);
                        row["SubjectCode4"] = jsonObj.jsonObj.getString(reader, "SubjectCode4", "");
                        row["SubjectName4"] = jsonObj.jsonObj.getString(reader, "SubjectName4", "");
                        row["SubjectEName4"] = jsonObj.jsonObj.getString(reader, "SubjectEName4", "");
                        row["SubjectColor4"] = jsonObj.jsonObj.getString(reader, "SubjectColor4", "");
                        row["TotalStudents4"] = jsonObj.jsonObj.getString(reader, "TotalStudents4", "");
                        row["TotalOfAbsences4"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences4", "");
                        row["FromTime4"] = jsonObj.jsonObj.getString(reader, "FromTime4", "");
                        row["ToTime4"] = jsonObj.jsonObj.getString(reader, "ToTime4", "");
                        // Slot group 5 repeats the same layout with the suffix 5.
                        row["SectionID5"] = jsonObj.jsonObj.getInt(reader, "SectionID5", 0);
                        row["SectionCode5"] = jsonObj.jsonObj.getString(reader, "SectionCode5", "");
                        row["SectionName5"] = jsonObj.jsonObj.getString(reader, "SectionName5", "");
                        row["SectionEName5"] = jsonObj.jsonObj.getString(reader, "SectionEName5", "");
                        row["ClassID5"] = jsonObj.jsonObj.getInt(reader, "ClassID5", 0);
                        row["ClassCode5"] = jsonObj.jsonObj.getString(reader, "ClassCode5", "");
                        row["ClassName5"] = jsonObj.jsonObj.getString(reader, "ClassName5", "");
                        row["ClassEName5"] = jsonObj.jsonObj.getString(reader, "ClassEName5", "");
                        row["ClassAliasAName5"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName5", "");
                        row["ClassAliasEName5"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName5", "");
                        row["KeyStageID5"] = jsonObj.jsonObj.getInt(reader, "KeyStageID5", 0);
                        row["KeyStageCode5"] = jsonObj.jsonObj.getString(reader, "KeyStageCode5", "");
                        row["KeyStageName5"] = jsonObj.jsonObj.getString(reader, "KeyStageName5", "");
                        row["SchoolID5"] = jsonObj.jsonObj.getInt(reader, "SchoolID5", 0);
                        row["SchoolCode5"] = jsonObj.jsonObj.getString(reader, "SchoolCode5", "");
                        row["SchoolName5"] = jsonObj.jsonObj.getString(reader, "SchoolName5", "");
                        row["Branch5"] = jsonObj.jsonObj.getString(reader, "branch5", "");
                        row["SubjectID5"] = jsonObj.jsonObj.getInt(reader, "SubjectID5", 0);
                        row["SubjectCode5"] = jsonObj.jsonObj.getString(reader, "SubjectCode5", "");
                        row["SubjectName5"] = jsonObj.jsonObj.getString(reader, "SubjectName5", "");
                        row["SubjectEName5"] = jsonObj.jsonObj.getString(reader, "SubjectEName5", "");
                        row["SubjectColor5"] = jsonObj.jsonObj.getString(reader, "SubjectColor5", "");
                        row["TotalStudents5"] = jsonObj.jsonObj.getString(reader, "TotalStudents5", "");
                        row["TotalOfAbsences5"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences5", "");
                        row["FromTime5"] = jsonObj.jsonObj.getString(reader, "FromTime5", "");
                        row["ToTime5"] = jsonObj.jsonObj.getString(reader, "ToTime5", "");
                        // Slot group 6 repeats the same layout with the suffix 6.
                        row["SectionID6"] = jsonObj.jsonObj.getInt(reader, "SectionID6", 0);
                        row["SectionCode6"] = jsonObj.jsonObj.getString(reader, "SectionCode6", "");
                        row["SectionName6"] = jsonObj.jsonObj.getString(reader, "SectionName6", "");
                        row["SectionEName6"] = jsonObj.jsonObj.getString(reader, "SectionEName6", "");
                        row["ClassID6"] = jsonObj.jsonObj.getInt(reader, "ClassID6", 0);
                        row["ClassCode6"] = jsonObj.jsonObj.getString(reader, "ClassCode6", "");
                        row["ClassName6"] = jsonObj.jsonObj.getString(reader, "ClassName6", "");
                        row["ClassEName6"] = jsonObj.jsonObj.getString(reader, "ClassEName6", "");
                        row["ClassAliasAName6"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName6", "");
                        row["ClassAliasEName6"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName6", "");
                        row["KeyStageID6"] = jsonObj.jsonObj.getInt(reader, "KeyStageID6", 0);
                        row["KeyStageCode6"] = jsonObj.jsonObj.getString(reader, "KeyStageCode6", "");
                        row["KeyStageName6"] = jsonObj.jsonObj.getString(reader, "KeyStageName6", "");
                        row["SchoolID6"] = jsonObj.jsonObj.getInt(reader, "SchoolID6", 0);
                        row["SchoolCode6"] = jsonObj.jsonObj.getString(reader, "SchoolCode6", "");
                        row["SchoolName6"] = jsonObj.jsonObj.getString(reader, "SchoolName6", "");
                        row["Branch6"] = jsonObj.jsonObj.getString(reader, "branch6", "");
                        row["SubjectID6"] = jsonObj.jsonObj.getInt(reader, "SubjectID6", 0);
                        row["SubjectCode6"] = jsonObj.jsonObj.getString(reader, "SubjectCode6", "");
                        row["SubjectName6"] = jsonObj.jsonObj.getString(reader, "SubjectName6", "");
                        row["SubjectEName6"] = jsonObj.jsonObj.getString(reader, "SubjectEName6", "");
                        row["SubjectColor6"] = jsonObj.jsonObj.getString(reader, "SubjectColor6", "");
                        row["TotalStudents6"] = jsonObj.jsonObj.getString(reader, "TotalStudents6", "");
                        row["TotalOfAbsences6"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences6", "");
                        row["FromTime6"] = jsonObj.jsonObj.getString(reader, "FromTime6", "");
                        row["ToTime6"] = jsonObj.jsonObj.getString(reader, "ToTime6", "");
                        // Slot group 7 repeats the same layout with the suffix 7.
                        row["SectionID7"] = jsonObj.jsonObj.getInt(reader, "SectionID7", 0);
                        row["SectionCode7"] = jsonObj.jsonObj.getString(reader, "SectionCode7", "");
                        row["SectionName7"] = jsonObj.jsonObj.getString(reader, "SectionName7", "");
                        row["SectionEName7"] = jsonObj.jsonObj.getString(reader, "SectionEName7", "");
                        row["ClassID7"] = jsonObj.jsonObj.getInt(reader, "ClassID7", 0);
                        row["ClassCode7"] = jsonObj.jsonObj.getString(reader, "ClassCode7", "");
                        row["ClassName7"] = jsonObj.jsonObj.getString(reader, "ClassName7", "");
                        row["ClassEName7"] = jsonObj.jsonObj.getString(reader, "ClassEName7", "");
                        row["ClassAliasAName7"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName7", "");
                        row["ClassAliasEName7"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName7", "");
                        row["KeyStageID7"] = jsonObj.jsonObj.getInt(reader, "KeyStageID7", 0);
                        row["KeyStageCode7"] = jsonObj.jsonObj.getString(reader, "KeyStageCode7", "");
                        row["KeyStageName7"] = jsonObj.jsonObj.getString(reader, "KeyStageName7", "");
                        row["SchoolID7"] = jsonObj.jsonObj.getInt(reader, "SchoolID7", 0);
                        row["SchoolCode7"] = jsonObj.jsonObj.getString(reader, "SchoolCode7", "");
                        row["SchoolName7"] = jsonObj.jsonObj.getString(reader, "SchoolName7", "");
                        row["Branch7"] = jsonObj.jsonObj.getString(reader, "branch7", "");
                        row["SubjectID7"] = jsonObj.jsonObj.getInt(reader, "SubjectID7", 0);
                        row["SubjectCode7"] = jsonObj.jsonObj.getString(reader, "SubjectCode7", "");
                        row["SubjectName7"] = jsonObj.jsonObj.getString(reader, "SubjectName7", "");
                        row["SubjectEName7"] = jsonObj.jsonObj.getString(reader, "SubjectEName7", "");
                        row["SubjectColor7"] = jsonObj.jsonObj.getString(reader, "SubjectColor7", "");
                        row["TotalStudents7"] = jsonObj.jsonObj.getString(reader, "TotalStudents7", "");
                        row["TotalOfAbsences7"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences7", "");
                        row["FromTime7"] = jsonObj.jsonObj.getString(reader, "FromTime7", "");
                        row["ToTime7"] = jsonObj.jsonObj.getString(reader, "ToTime7", "");
                        // Slot group 8 is the last group this method reads. Any additional
                        // numbered columns the procedure returns are ignored.
                        row["SectionID8"] = jsonObj.jsonObj.getInt(reader, "SectionID8", 0);
                        row["SectionCode8"] = jsonObj.jsonObj.getString(reader, "SectionCode8", "");
                        row["SectionName8"] = jsonObj.jsonObj.getString(reader, "SectionName8", "");
                        row["SectionEName8"] = jsonObj.jsonObj.getString(reader, "SectionEName8", "");
                        row["ClassID8"] = jsonObj.jsonObj.getInt(reader, "ClassID8", 0);
                        row["ClassCode8"] = jsonObj.jsonObj.getString(reader, "ClassCode8", "");
                        row["ClassName8"] = jsonObj.jsonObj.getString(reader, "ClassName8", "");
                        row["ClassEName8"] = jsonObj.jsonObj.getString(reader, "ClassEName8", "");
                        row["ClassAliasAName8"] = jsonObj.jsonObj.getString(reader, "ClassAliasAName8", "");
                        row["ClassAliasEName8"] = jsonObj.jsonObj.getString(reader, "ClassAliasEName8", "");
                        row["KeyStageID8"] = jsonObj.jsonObj.getInt(reader, "KeyStageID8", 0);
                        row["KeyStageCode8"] = jsonObj.jsonObj.getString(reader, "KeyStageCode8", "");
                        row["KeyStageName8"] = jsonObj.jsonObj.getString(reader, "KeyStageName8", "");
                        row["SchoolID8"] = jsonObj.jsonObj.getInt(reader, "SchoolID8", 0);
                        row["SchoolCode8"] = jsonObj.jsonObj.getString(reader, "SchoolCode8", "");
                        row["SchoolName8"] = jsonObj.jsonObj.getString(reader, "SchoolName8", "");
                        row["Branch8"] = jsonObj.jsonObj.getString(reader, "branch8", "");
                        row["SubjectID8"] = jsonObj.jsonObj.getInt(reader, "SubjectID8", 0);
                        row["SubjectCode8"] = jsonObj.jsonObj.getString(reader, "SubjectCode8", "");
                        row["SubjectName8"] = jsonObj.jsonObj.getString(reader, "SubjectName8", "");
                        row["SubjectEName8"] = jsonObj.jsonObj.getString(reader, "SubjectEName8", "");
                        row["SubjectColor8"] = jsonObj.jsonObj.getString(reader, "SubjectColor8", "");
                        row["TotalStudents8"] = jsonObj.jsonObj.getString(reader, "TotalStudents8", "");
                        row["TotalOfAbsences8"] = jsonObj.jsonObj.getString(reader, "TotalOfAbsences8", "");
                        row["FromTime8"] = jsonObj.jsonObj.getString(reader, "FromTime8", "");
                        row["ToTime8"] = jsonObj.jsonObj.getString(reader, "ToTime8", "");
                        // The three day fields appear once per row, not once per slot. So each row
                        // groups up to eight slots under one day. Day falls back to 0 and the two
                        // day names fall back to "".
                        row["Day"] = jsonObj.jsonObj.getInt(reader, "Day", 0);
                        row["DayAName"] = jsonObj.jsonObj.getString(reader, "DayAName", "");
                        row["DayEName"] = jsonObj.jsonObj.getString(reader, "DayEName", "");
                        // Only a fully populated dictionary is added. An exception on any field of
                        // this row skips the add, and the exception path leaves response.Result
                        // unset.
                        rows.Add(row);
                    }
                    // Closes the reader before the connection. These explicit closes run only when
                    // the loop finishes normally. If a read throws, they are skipped and cleanup
                    // is left to the using block and the finally.
                    reader.Close();

                    conn.Close();
                }

                // Result is assigned only on the success path. This is why the exception path
                // never exposes a half-built list.
                response.Result = rows;

            } catch (Exception ex){
                // Any exception from parsing, connecting, executing or reading arrives here. It is
                // recorded into the same response together with this fixed identifier string, and
                // the method then falls through to serialize that response normally.
                Utils.handleException(ex, "1-pts-100001", response);
            } finally {
                // Runs on both the success and exception paths. It hands over whichever of the
                // connection, command and reader were created before the failure. Any that never
                // got assigned are still null at this point.
                Utils.disposeSQL(conn, cmd, reader);
            }

            // The single serialization point for both the success and exception paths. Only the
            // early authentication return serializes elsewhere.
            return Utils.json(response);
        }
    }
}
