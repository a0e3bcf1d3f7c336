/*
 * Declares the web HTTP surface of a WCF service as a single contract interface that holds no
 * logic of its own. Each operation pairs a relative URL template with a C# method. WCF's web
 * dispatcher matches the request path against these templates and accepts any HTTP verb, because
 * Method is "*", before it calls the implementing class. Body parameters arrive as one JSON object
 * whose member names equal the parameter names, while the few templates with a query part bind
 * their variables from the URL instead. Every operation except the OPTIONS handler returns a
 * Stream, so the implementation writes the response bytes itself, and OPTIONS requests to any path
 * are diverted to that one handler.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.IO;
using System.ServiceModel.Web;
using System.Web.Script.Serialization;
using RestSharp;
using Google.Apis.Auth;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Google.Apis.Auth.OAuth2;
using System.ServiceModel.Activation;
using CrystalDecisions.CrystalReports.Engine;
using System.ServiceModel.Channels;
using GemBox.Document;
using FirebaseAdmin.Messaging;
using GemBox.Pdf;

namespace WCF.Service
{
    /// <summary>
    /// Marks the interface as a WCF service contract. The WebInvoke settings below only shape
    /// routing when the endpoint runs with the web HTTP binding and behavior. Two operations may
    /// not share the same verb and equivalent UriTemplate, so duplicating a template here stops the
    /// service host from opening.
    /// </summary>
    [ServiceContract]
    public interface IGreetingService
    {
        /// <summary>
        /// Catches OPTIONS requests for every path, since the template "*" matches any URL. The
        /// dispatcher tries operations bound to the exact verb before the Method "*" ones, so an
        /// OPTIONS call to ping or login lands here and never reaches those operations. The void
        /// return sends a reply with no body, so anything the reply needs beyond its status has to
        /// be set from inside the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void HANDLE_OPTIONS_REQUEST();

        /// <summary>
        /// Takes no parameters, so the dispatcher binds nothing from the request. ResponseFormat
        /// Json does not serialize a Stream: the bytes the implementation writes go out as they
        /// are, and the same holds for every Stream operation below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "ping", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ping();

        /// <summary>
        /// The body must be a JSON object with a member named Data, matched case for case, for
        /// example {"Data":"..."}. Because the parameter is a string, the value under Data is sent
        /// as a JSON string, and any structure has to be encoded inside it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "login", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream Login(string Data);

        /// <summary>
        /// Uses the same wrapping as Login, under the key Data, so the two logins differ only by
        /// the path segment the client posts to.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "loginWithEmail", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream loginWithEmail(string Data);

        /// <summary>
        /// Also binds a member named Data. Renaming the C# parameter would change the JSON key that
        /// clients send, while renaming the method leaves the URL unchanged because the template is
        /// explicit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resetFirstLoginPassword", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resetFirstLoginPassword(string Data);

        /// <summary>
        /// Here the body key is Args rather than Data, so a client that reuses the login payload
        /// shape would not fill this parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "forgetMyPassword", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream forgetMyPassword(string Args);

        /// <summary>
        /// Binds the singular key Arg at a root-level path. This route is distinct from
        /// parents/web_updateParentProfile, which binds Args and maps to another method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "updateParentProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream updateParentProfile(string Arg);

        /// <summary>
        /// Takes a root-level route with the key Arg, the same payload shape as
        /// updateParentProfile.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "updateStudentProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream updateStudentProfile(string Arg);

        /// <summary>
        /// Binds Arg. The route admin/changePassword below is a separate template, so a request to
        /// one path never reaches the other method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "changePassword", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream changePassword(string Arg);

        /// <summary>
        /// The slash in the template makes this a two-segment path. The C# name uses an underscore
        /// instead, so the URL is admin/changePassword, not admin_changePassword.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "admin/changePassword", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream admin_changePassword(string Arg);

        /// <summary>
        /// The only input is the string under Parameters. The query variants below share that key
        /// and differ by path, and queryTree also adds extra keys.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "query", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream query(string Parameters);

        /// <summary>
        /// Takes the same single Parameters key as query. Nothing beyond that one string can be
        /// bound, because the signature has no other parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "queryPaging", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream queryPaging(string Parameters);

        /// <summary>
        /// Despite its name, the input is the body key Parameters and not the URL query string,
        /// because the template has no "?" part.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "queryString", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream queryString(string Parameters);

        /// <summary>
        /// Expects a wrapped body with four keys, for example
        /// {"Parameters":"...","FatherID":"...","FatherField":"...","IDs":"..."}. Each key binds to
        /// the parameter of the same name, and all four arrive as strings.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "queryTree", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream queryTree(string Parameters, string FatherID,string FatherField, string IDs);

        /// <summary>
        /// One string under Parameters carries the whole save request, which is the same key the
        /// query family reads.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "saveRecord", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveRecord(string Parameters);

        /// <summary>
        /// Parameterless, like reloadSystemParameters below. The two have separate routes, so
        /// reading and reloading are always separate requests.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getSystemParameters", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSystemParameters();

        /// <summary>
        /// Also parameterless. A request body has no parameter to land in, so the dispatcher leaves
        /// it unbound.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "reloadSystemParameters", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream reloadSystemParameters();

        /// <summary>
        /// Takes nothing from the body or the URL, so its result cannot depend on any bound
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getTenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getTenant();

        /// <summary>
        /// Binds the key Args. The route segment is bbb_api exactly as written, with the underscore
        /// kept in the URL.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "bbb_api", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream bbb_api(string Args);

        /// <summary>
        /// Shares the bbb_ prefix and the Args key with bbb_api, and sits at a flat root-level
        /// path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "bbb_getFreeServer", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream bbb_getFreeServer(string Args);

        /// <summary>
        /// Keeps the web_ prefix in its root-level path and binds the singular key Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_saveReportAProblem", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveReportAProblem(string Arg);

        /// <summary>
        /// The body key is TableName, for example {"TableName":"..."}. The route sits under
        /// templates/ although the method name carries no such prefix.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "templates/web_getSerial", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getSerial(string TableName);

        /// <summary>
        /// The key is lower-case token. Wrapped JSON members match parameter names exactly, so a
        /// client sending Token with a capital T would not fill it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "security/web_checkSession", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_checkSession(string token);

        /// <summary>
        /// A parameterless operation under security/, so only the path selects it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "security/web_getUsers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getUsers();

        /// <summary>
        /// Uses two body keys, IsOtherOption and UserID. Both are declared as strings, so clients
        /// send even a flag-like value as a JSON string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "security/web_getSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getSections(string IsOtherOption, string UserID);

        /// <summary>
        /// Uses the key Data, unlike its security/ neighbours, so the whole rights payload travels
        /// in that one string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "security/web_saveUserRights", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveUserRights(string Data);

        /// <summary>
        /// Uses two lower-case keys, queryString and parameters, and both are read from the JSON
        /// body. Here queryString is a body member, not the URL's query part.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "reports/web_generateReport", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_generateReport(string queryString, string parameters);

        /// <summary>
        /// Parameterless. The Kendo variant below differs by taking a chartType key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getDashboardChartData", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getDashboardChartData();

        /// <summary>
        /// Binds chartType from the body. The key is camel case and has to be sent with exactly
        /// that casing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getDashboardKendoChartData", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getDashboardKendoChartData(string chartType);

        /// <summary>
        /// The only input comes from the URL. A request to decrypt?str=abc binds the unescaped
        /// value "abc" to str, and a request without str leaves it null. No body parameter exists,
        /// so a plain GET is enough.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "decrypt?str={str}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream decrypt(string str);

        /// <summary>
        /// Served at manage/encryptPasswords, so the method's web_ prefix is not part of the URL.
        /// It takes no parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "manage/encryptPasswords", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_encryptPasswords();

        /// <summary>
        /// Also under manage/, again without the web_ prefix in its path, and parameterless.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "manage/getPasswords", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getPasswords();

        /// <summary>
        /// Binds Args. The Excel variant below takes the same key, so one payload fits either path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "generateCrystalReport", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream generateCrystalReport(string Args);

        /// <summary>
        /// Only the path segment separates this operation from generateCrystalReport, since both
        /// read a single Args string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "generateCrystalReportExcel", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream generateCrystalReportExcel(string Args);

        /// <summary>
        /// A root path named webhook with no parameters, so whatever a sender posts is not bound to
        /// any argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "webhook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream webhook();

        /// <summary>
        /// The first of four shared/ calendar routes, each binding one Args key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_getCalendarEvents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getCalendarEvents(string Args);

        /// <summary>
        /// The get, save and delete calendar routes differ only by their last path segment, and all
        /// of them read Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_saveCalendarEvents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveCalendarEvents(string Args);

        /// <summary>
        /// The only input is Args, so whatever selects the events to remove has to be inside that
        /// string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_deleteCalendarEvents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteCalendarEvents(string Args);

        /// <summary>
        /// A separate route from web_getCalendarEvents even though its name extends that one,
        /// because templates match whole segments, not prefixes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_getCalendarEventsForSpecificDay", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getCalendarEventsForSpecificDay(string Args);

        /// <summary>
        /// A shared/ route with Args. It is unrelated to teachers/web_saveDiscussons, which is
        /// parameterless.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_saveDiscussionComment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveDiscussionComment(string Args);

        /// <summary>
        /// An Args-only delete under shared/, paired with the save route above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/web_deleteDiscussionComment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteDiscussionComment(string Args);

        /// <summary>
        /// Parameterless although it submits work, so the dispatcher binds nothing from the request
        /// body to an argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_submitAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_submitAssignment();

        /// <summary>
        /// The teachers/ counterpart of students/web_submitAssignment, likewise with no bound
        /// parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_submitTeacherAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_submitTeacherAssignment();

        /// <summary>
        /// Binds the singular Arg, not Args, under students/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_deleteSubmitAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteSubmitAssignment(string Arg);

        /// <summary>
        /// The teachers/ counterpart of the student delete above, also keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteTeacherSubmitAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteTeacherSubmitAssignment(string Arg);

        /// <summary>
        /// Binds Args under students/. The activity log path is distinct from the quiz log route
        /// further down.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveStudentActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentActivityLog(string Args);

        /// <summary>
        /// The C# name carries students_, but the URL is students/web_getBadges. The parents/ and
        /// teachers/ prefixes have their own web_getBadges paths that map to other methods.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_getBadges(string Args);

        /// <summary>
        /// Served at students/web_getBadgesDetails, a separate segment from web_getBadges, with the
        /// same Args key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getBadgesDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_getBadgesDetails(string Args);

        /// <summary>
        /// The URL is students/web_updateBadge. teachers/web_updateBadge is a different operation,
        /// so the prefix decides which method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_updateBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_updateBadge(string Args);

        /// <summary>
        /// Binds Args at students/web_updateBadgeStudentNotes. The students_ in the C# name does
        /// not appear in the URL.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_updateBadgeStudentNotes", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_updateBadgeStudentNotes(string Args);

        /// <summary>
        /// The parents/ variant of the badge query. Its C# name swaps in parents_, while the path
        /// keeps web_getBadges.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_parents_getBadges(string Args);

        /// <summary>
        /// Served at students/web_getSchedule with a single Args key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_getSchedule(string Args);

        /// <summary>
        /// Binds Args. The book routes under students/ (reserve, rate, order) each have their own
        /// segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_reserveBook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_reserveBook(string Args);

        /// <summary>
        /// Served at students/web_rateBook, with the rating input inside the Args string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_rateBook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_rateBook(string Args);

        /// <summary>
        /// The _old suffix exists only in the C# name, so clients posting to
        /// students/web_saveStudentNote reach this method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveStudentNote", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_saveStudentNote_old(string Args);

        /// <summary>
        /// Binds Args at students/web_saveChildInfo.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveChildInfo", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_saveChildInfo(string Args);

        /// <summary>
        /// A read route for clubs under students/. Registering and unregistering use the separate
        /// web_registerInClub and web_unRegisterInClub paths.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getRegistrationClubs", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_students_getRegistrationClubs(string Args);

        /// <summary>
        /// Binds the singular Arg, as do the other registration-confirm routes nearby.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveIGStudentRegistration", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveIGStudentRegistration(string Arg);

        /// <summary>
        /// Served at students/web_confirmIGStudentRegistrationByStudent and keyed Arg, like the
        /// save step above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_confirmIGStudentRegistrationByStudent", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_confirmIGStudentRegistrationByStudent(string Arg);

        /// <summary>
        /// The body key is MasterID, for example {"MasterID":"12"}. It is declared as a string, so
        /// a numeric id is sent quoted.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_ActGet_StudentActivityDetailsTemp", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_ActGet_StudentActivityDetailsTemp(string MasterID);

        /// <summary>
        /// Uses the same MasterID key as the student activity route above, under a different
        /// segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_ActGet_ActivityDetailsTemp", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_ActGet_ActivityDetailsTemp(string MasterID);

        /// <summary>
        /// Binds Args. The parents/ approval routes further down form a separate pair over a
        /// similar subject.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_registerInClub", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_registerInClub(string Args);

        /// <summary>
        /// The undo counterpart of web_registerInClub, with the same Args key under students/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_unRegisterInClub", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_unRegisterInClub(string Args);

        /// <summary>
        /// The URL is students/web_getDailyHomeworksBlank. teachers/ has the same last segment
        /// bound to web_getDailyHomeworksBlank, so the prefix picks the method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getDailyHomeworksBlank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentsDailyHomeworksBlank(string Arg);

        /// <summary>
        /// Served at students/web_getDailyHomeworks, while the teachers/ path of that name maps to
        /// web_getDailyHomeworks. It binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getDailyHomeworks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentsDailyHomeworks(string Arg);

        /// <summary>
        /// Declares RequestFormat Json explicitly, where most operations keep the attribute's
        /// default. The Args key binds as it does elsewhere.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getStudentTeachers", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentTeachers(string Args);

        /// <summary>
        /// Also declares RequestFormat Json, and differs from the route above only by its path
        /// segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getStudentTeachersWithBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentTeachersWithBadges(string Args);

        /// <summary>
        /// Parameterless under students/, so attendee details are not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveMeetingsBroadcastStudentsAttendee", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveMeetingsBroadcastStudentsAttendee();

        /// <summary>
        /// Also parameterless, so the dispatcher passes nothing from the request to this method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_updateMeetingsBroadcastIsRunningOrHasRecordings", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateMeetingsBroadcastIsRunningOrHasRecordings();

        /// <summary>
        /// The URL is students/web_getQuizQuestions. The teacher path with the same last segment
        /// maps to web_getQuizQuestions instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getQuizQuestions", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentQuizQuestions(string Args);

        /// <summary>
        /// Served at students/web_saveQuizAnswer with no parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveQuizAnswer", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentQuizAnswer();

        /// <summary>
        /// The URL is students/web_startQuiz and takes Args. Start, submit and log are three
        /// separate quiz routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_startQuiz", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_startStudentQuiz(string Args);

        /// <summary>
        /// Served at students/web_submitQuiz, with the quiz identity carried in Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_submitQuiz", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_submitStudentQuiz(string Args);

        /// <summary>
        /// Served at students/web_saveQuizLog, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveQuizLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentQuizLog(string Args);

        /// <summary>
        /// Binds Args under students/ for marking one message read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_readStudentMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_readStudentMessage(string Args);

        /// <summary>
        /// Binds Args. The parents/ inbox route below is a separate template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getStudentInboxMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentInboxMessages(string Args);

        /// <summary>
        /// Parameterless, so nothing from the request body reaches an argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_IGUpdateStudentPersonalInfo", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_IGUpdateStudentPersonalInfo();

        /// <summary>
        /// Binds the singular Arg at students/web_saveIBStudentRegistrationLevel.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveIBStudentRegistrationLevel", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveIBStudentRegistrationLevel(string Arg);

        /// <summary>
        /// The confirm step of the registration route above, also keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_confirmIBStudentRegistration", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_confirmIBStudentRegistration(string Arg);

        /// <summary>
        /// Binds Arg at students/web_saveStudentAcademicCard.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveStudentAcademicCard", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentAcademicCard(string Arg);

        /// <summary>
        /// The path keeps the capitalised Web_ prefix exactly as the method name spells it. It
        /// binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/Web_GetIGStudentAttachment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream Web_GetIGStudentAttachment(string Arg);

        /// <summary>
        /// Has no web_ prefix in either the name or the path segment, and binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/GetStudentSubjectInbox", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetStudentSubjectInbox(string Args);

        /// <summary>
        /// The parents/ inbox, keyed Args, separate from the students/ inbox route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getParentInboxMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getParentInboxMessages(string Args);

        /// <summary>
        /// Served at parents/web_getStudentGrades. Sub-grades use their own route below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getStudentGrades", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentGrades(string Args);

        /// <summary>
        /// Binds Args at parents/web_getStudentSubGrades.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getStudentSubGrades", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentSubGrades(string Args);

        /// <summary>
        /// Served at parents/web_getChildProfile, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getChildProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getChildProfile(string Args);

        /// <summary>
        /// Binds Args. A parent-side absence is a separate path from the teacher and administrator
        /// absence routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_saveParentAddAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveParentAddAbsence(string Args);

        /// <summary>
        /// Reads the parent profile under parents/ with Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getParentProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getParentProfile(string Args);

        /// <summary>
        /// Binds Args, unlike the root-level updateParentProfile, which takes Arg. The two paths
        /// reach different methods.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_updateParentProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateParentProfile(string Args);

        /// <summary>
        /// Served at parents/web_updateParentViewDocuments, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_updateParentViewDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateParentViewDocuments(string Args);

        /// <summary>
        /// Binds Args at parents/web_updateParentAcceptContract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_updateParentAcceptContract", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateParentAcceptContract(string Args);

        /// <summary>
        /// The first step of a code-then-verify pair under parents/. Both routes read Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_generateVerificationCode", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_generateVerificationCode(string Args);
        /// <summary>
        /// Pairs with web_generateVerificationCode. Each is its own request, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_verifyParentPhoneNumber", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_verifyParentPhoneNumber(string Args);

        /// <summary>
        /// A root path with no parameters, so the dispatcher supplies no input.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "generateContracts", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream generateContracts();

        /// <summary>
        /// Parameterless, unlike the donation form route below, which binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_Save_CovidFundApplicationForm", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Save_CovidFundApplicationForm();

        /// <summary>
        /// Binds the singular Arg, while the application form route above takes nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_Save_CovidFundDonationForm", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Save_CovidFundDonationForm(string Arg);

        /// <summary>
        /// The parents/ counterpart of web_readStudentMessage, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_readParentMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_readParentMessage(string Args);

        /// <summary>
        /// Declares RequestFormat Json but has no parameters, so the setting has no argument to
        /// apply to.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendCovidEmailForm", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream sendCovidEmailForm();

        /// <summary>
        /// Binds Args, while the confirm step below uses the singular Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_saveBooksOrderInfo", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveBooksOrderInfo(string Args);

        /// <summary>
        /// Keyed Arg, not the Args used by web_saveBooksOrderInfo.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_confirmBookOrder", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_confirmBookOrder(string Arg);

        /// <summary>
        /// Declares RequestFormat Json explicitly and binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getStudentBooksOrder", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentBooksOrder(string Args);

        /// <summary>
        /// A root-level path that keeps the mob_ prefix. It binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "mob_Get_ParentSubjectInboxBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream mob_Get_ParentSubjectInboxBadges(string Args);

        /// <summary>
        /// Parameterless under teachers/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getAnnouncements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getAnnouncements();

        /// <summary>
        /// The teachers/ save, keyed Arg. administrator/web_saveAnnouncement maps to
        /// web_admin_saveAnnouncement, which takes no parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveAnnouncement(string Arg);

        /// <summary>
        /// Parameterless, so assignment content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveAssignments();

        /// <summary>
        /// Binds Arg at teachers/web_saveGradeAssignments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveGradeAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveGradeAssignments(string Arg);

        /// <summary>
        /// Takes a status change keyed Arg under teachers/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateAssignmentStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateAssignmentStatus(string Arg);

        /// <summary>
        /// Binds Arg. The administrator approve and reject assignment routes are separate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteAssignment(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_getAssignmentsKPIS, with the suffix spelled as it stands.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getAssignmentsKPIS", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getAssignmentsKPIS(string Arg);

        /// <summary>
        /// Served at teachers/web_getQuizzesKPIS, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getQuizzesKPIS", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getQuizzesKPIS(string Arg);

        /// <summary>
        /// The path keeps the mixed casing and underscore of web_GetStudents_SubmitAssignments. It
        /// binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_GetStudents_SubmitAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_GetStudents_SubmitAssignments(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_saveStudent_AssignmentsGrade.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveStudent_AssignmentsGrade", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudent_AssignmentsGrade(string Arg);

        /// <summary>
        /// Served at teachers/web_updateSeenAssignment, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateSeenAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateSeenAssignment(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_Get_TeacherNotSeenAssignments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_Get_TeacherNotSeenAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Get_TeacherNotSeenAssignments(string Arg);

        /// <summary>
        /// Served at teachers/web_saveSubjectUnits, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveSubjectUnits", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSubjectUnits(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_getResourcesKPIS.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getResourcesKPIS", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getResourcesKPIS(string Arg);

        /// <summary>
        /// Parameterless, so resource content is not bound from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveResources", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveResources();

        /// <summary>
        /// Takes a status change keyed Arg, matching the assignment status route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateResourceStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateResourceStatus(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_deleteResource.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteResource(string Arg);

        /// <summary>
        /// Parameterless. The path segment is web_saveDiscussons, spelled exactly as the method
        /// name, so clients send it letter for letter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveDiscussons", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveDiscussons();

        /// <summary>
        /// Binds Arg at teachers/web_deleteDiscussion.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteDiscussion", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteDiscussion(string Arg);

        /// <summary>
        /// Served at teachers/web_updateDiscussionStatus, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateDiscussionStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateDiscussionStatus(string Arg);

        /// <summary>
        /// Parameterless, like the weekly plan save below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveDailyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveDailyPlans();

        /// <summary>
        /// Binds Arg at teachers/web_deleteDailyPlans.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteDailyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteDailyPlans(string Arg);

        /// <summary>
        /// Takes a status change keyed Arg, and pairs with the administrator approve and reject
        /// daily plan routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateDailyPlanStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateDailyPlanStatus(string Arg);

        /// <summary>
        /// Parameterless, while web_saveAdvancedWeeklyPlans further down binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveWeeklyPlans();

        /// <summary>
        /// Binds Arg at teachers/web_deleteWeeklyPlans.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteWeeklyPlans(string Arg);

        /// <summary>
        /// Served at teachers/web_updateWeeklyPlanStatus, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateWeeklyPlanStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateWeeklyPlanStatus(string Arg);

        /// <summary>
        /// The teachers/ path for web_getDailyHomeworksBlank. Its students/ namesake maps to
        /// web_getStudentsDailyHomeworksBlank.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getDailyHomeworksBlank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getDailyHomeworksBlank(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_getDailyHomeworks.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getDailyHomeworks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getDailyHomeworks(string Arg);

        /// <summary>
        /// Parameterless, so homework content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveDailyHomeworks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveDailyHomeworks();

        /// <summary>
        /// Binds Args at teachers/web_saveStudentsParentsActionTaken.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveStudentsParentsActionTaken", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentsParentsActionTaken(string Args);

        /// <summary>
        /// The URL is teachers/web_getBadges, and the teachers_ in the C# name is not part of it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_teachers_getBadges(string Args);

        /// <summary>
        /// Served at teachers/web_updateBadge, separate from the students/ route of the same last
        /// segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_teachers_updateBadge(string Args);

        /// <summary>
        /// Binds Args at teachers/web_sendMeetingNotification.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_sendMeetingNotification", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_sendMeetingNotification(string Args);
 
        /// <summary>
        /// Parameterless, so document content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveTeacherDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveTeacherDocuments();

        /// <summary>
        /// Binds Arg at teachers/web_deleteTeacherDocument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteTeacherDocument", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteTeacherDocument(string Arg);

        /// <summary>
        /// A teachers/ route without the web_ prefix in its segment, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/getSectionSubjectSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSectionSubjectSchedule(string Args);

        /// <summary>
        /// Its own segment under teachers/, so a request to getSectionSubjectSchedule never reaches
        /// it. It binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/getSectionSubjectScheduleWeekly", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSectionSubjectScheduleWeekly(string Args);

        /// <summary>
        /// Served at teachers/getSectionSubjectStudentSchedule, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/getSectionSubjectStudentSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSectionSubjectStudentSchedule(string Args);

        /// <summary>
        /// The teachers/ path, keyed Args. administrator/web_saveStudentsAbsence is a different
        /// operation keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/saveStudentsAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveStudentsAbsence(string Args);

        /// <summary>
        /// Binds Args at teachers/saveLiveVideoLink, with no web_ prefix in the path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/saveLiveVideoLink", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveLiveVideoLink(string Args);

        /// <summary>
        /// Parameterless, so broadcast details are not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveMeetingsBroadcast", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveMeetingsBroadcast();

        /// <summary>
        /// Binds Arg. web_changeDeleteMeetingBroadcast below is a different route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteMeetingBroadcast", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteMeetingBroadcast(string Arg);

        /// <summary>
        /// The path keeps the spelling Boradcast exactly as the method name has it. It binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_Get_TeacherMeetingsBoradcast", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Get_TeacherMeetingsBoradcast(string Args);

        /// <summary>
        /// Uses the same spelling in its segment as the teacher route above, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_Get_CoordinatorMeetingsBoradcast", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Get_CoordinatorMeetingsBoradcast(string Args);

        /// <summary>
        /// Binds Arg at teachers/web_changeDeleteMeetingBroadcast.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_changeDeleteMeetingBroadcast", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_changeDeleteMeetingBroadcast(string Arg);

        /// <summary>
        /// Served at teachers/web_publishMeetingRecording, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_publishMeetingRecording", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_publishMeetingRecording(string Args);

        /// <summary>
        /// Binds Arg at teachers/web_Get_QuizStudents.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_Get_QuizStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Get_QuizStudents(string Arg);

        /// <summary>
        /// The teachers/ quiz question route, keyed Args. The students/ one maps to
        /// web_getStudentQuizQuestions.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getQuizQuestions", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getQuizQuestions(string Args);

        /// <summary>
        /// Parameterless, so attachment content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveQuizQuestionAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveQuizQuestionAttachments();

        /// <summary>
        /// Parameterless, like the other teacher content saves.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveQuiz", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveQuiz();

        /// <summary>
        /// Also parameterless at teachers/web_saveQuizExtraTime.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveQuizExtraTime", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveQuizExtraTime();

        /// <summary>
        /// Binds Arg at teachers/web_updateStudentQuizzesMarksStatus.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateStudentQuizzesMarksStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateStudentQuizzesMarksStatus(string Arg);

        /// <summary>
        /// Binds Args, while web_saveGradeAssignments uses the singular Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveGradeQuiz", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveGradeQuiz(string Args);

        /// <summary>
        /// Takes a status change keyed Arg, matching the other status routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_updateQuizStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateQuizStatus(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_quizCalculateInGradeBook.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_quizCalculateInGradeBook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_quizCalculateInGradeBook(string Arg);

        /// <summary>
        /// The assignment counterpart of the quiz grade-book route, also keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_assignmentCalculateInGradeBook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_assignmentCalculateInGradeBook(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_deleteQuiz.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteQuiz", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteQuiz(string Arg);

        /// <summary>
        /// Served at teachers/web_GetStudents_SubmitQuizzes, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_GetStudents_SubmitQuizzes", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_GetStudents_SubmitQuizzes(string Arg);

        /// <summary>
        /// Binds Args, while the KPIS route below takes Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getQuizQuestionsAndAnswers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getQuizQuestionsAndAnswers(string Args);

        /// <summary>
        /// Served at teachers/web_getQuizQuestionsBankKPIS, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getQuizQuestionsBankKPIS", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getQuizQuestionsBankKPIS(string Arg);

        /// <summary>
        /// Parameterless, so question bank content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveQuizQuestionBank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveQuizQuestionBank();

        /// <summary>
        /// Binds Arg at teachers/web_deleteQuizQuestionBank.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteQuizQuestionBank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteQuizQuestionBank(string Arg);

        /// <summary>
        /// Served at teachers/web_saveStudentsExamBehaviors, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveStudentsExamBehaviors", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentsExamBehaviors(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_saveSubMarkReportCardDate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveSubMarkReportCardDate", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSubMarkReportCardDate(string Arg);

        /// <summary>
        /// The URL is administrator/web_saveAnnouncement. It is parameterless, unlike the teachers/
        /// announcement save, which binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_admin_saveAnnouncement();

        /// <summary>
        /// Binds Args at administrator/web_deleteAnnouncement.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_deleteAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_admin_deleteAnnouncement(string Args);

        /// <summary>
        /// Served at administrator/web_getMessages, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_getMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getMessages(string Args);

        /// <summary>
        /// Binds Args. Message approval itself goes through web_approveMessage.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_getApprovalMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getApprovalMessages(string Args);

        /// <summary>
        /// Parameterless, so message content is not bound from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveMessage();

        /// <summary>
        /// Binds Args at administrator/web_deleteMessage.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_deleteMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteMessage(string Args);

        /// <summary>
        /// The first of five approve routes under administrator/, each keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_approveDailyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveDailyPlan(string Args);

        /// <summary>
        /// Approves weekly plans. web_rejectWeeklyPlan is its opposite route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_approveWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveWeeklyPlan(string Args);

        /// <summary>
        /// Binds Args at administrator/web_approveAssignment, paired with web_rejectAssignment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_approveAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveAssignment(string Args);

        /// <summary>
        /// Served at administrator/web_approveResource, paired with web_rejectResource.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_approveResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveResource(string Args);

        /// <summary>
        /// Approves messages, the one approve route that has no reject route of the same kind in
        /// this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_approveMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveMessage(string Args);

        /// <summary>
        /// The C# name says teachers_, but the URL is administrator/web_getApprovalBadges.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_getApprovalBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_teachers_getApprovalBadges(string Args);

        /// <summary>
        /// Binds Args at administrator/web_saveTeacherResourcesApprovedLog.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveTeacherResourcesApprovedLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveTeacherResourcesApprovedLog(string Args);

        /// <summary>
        /// Binds the key Parameters, like the query family, rather than Arg or Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_getStudentsAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentsAbsence(string Parameters);

        /// <summary>
        /// Keyed Arg, unlike the teachers/saveStudentsAbsence route, which binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveStudentsAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentsAbsence(string Arg);

        /// <summary>
        /// Binds Arg at administrator/web_saveSectionSubjectSchedule.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveSectionSubjectSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSectionSubjectSchedule(string Arg);

        /// <summary>
        /// Its own segment, separate from the route above, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveSectionSubjectScheduleStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSectionSubjectScheduleStudents(string Arg);

        /// <summary>
        /// The path keeps the Web_Get_ casing exactly. It binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/Web_Get_StudentsGoogleUsersList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream Web_Get_StudentsGoogleUsersList(string Arg);

        /// <summary>
        /// Binds Arg. Closing, opening and publishing an exam use three separate routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveClosingExam", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveClosingExam(string Arg);

        /// <summary>
        /// Served at administrator/web_saveOpeningExam, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveOpeningExam", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveOpeningExam(string Arg);

        /// <summary>
        /// Binds Arg at administrator/web_savePublishExam.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_savePublishExam", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_savePublishExam(string Arg);

        /// <summary>
        /// Served at administrator/web_saveStudentsHideMarks, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveStudentsHideMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentsHideMarks(string Arg);

        /// <summary>
        /// Binds Arg at administrator/web_saveIntoLog.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_saveIntoLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveIntoLog(string Arg);

        /// <summary>
        /// Served at administrator/web_updateMessages, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_updateMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateMessages(string Arg);

        /// <summary>
        /// The first of four reject routes under administrator/, each keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_rejectDailyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectDailyPlan(string Args);

        /// <summary>
        /// Rejects weekly plans, the opposite of web_approveWeeklyPlan.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_rejectWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectWeeklyPlan(string Args);

        /// <summary>
        /// Binds Args at administrator/web_rejectAssignment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_rejectAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectAssignment(string Args);

        /// <summary>
        /// Rejects resources, the opposite of web_approveResource.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_rejectResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectResource(string Args);

        /// <summary>
        /// The path keeps the underscored lower-case segment web_get_system_usability_features. It
        /// binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_get_system_usability_features", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_get_system_usability_features(string Arg);

        /// <summary>
        /// Binds Arg at administrator/web_getMOEMarksSchedule.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "administrator/web_getMOEMarksSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getMOEMarksSchedule(string Arg);

        /// <summary>
        /// Binds Arg, unlike the parameterless web_saveWeeklyPlans.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveAdvancedWeeklyPlans(string Arg);

        /// <summary>
        /// Served at teachers/web_deleteAdvancedWeeklyPlans, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteAdvancedWeeklyPlans(string Arg);

        /// <summary>
        /// The path keeps the capital G of web_GetAdvancedWeeklyPlans. It binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_GetAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_GetAdvancedWeeklyPlans(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_getAdvancedWeeklyPlansDetails.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getAdvancedWeeklyPlansDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getAdvancedWeeklyPlansDetails(string Arg);

        /// <summary>
        /// Served at teachers/web_save_modal_cellDetailsAdvancedWeeklyPlan, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_save_modal_cellDetailsAdvancedWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_save_modal_cellDetailsAdvancedWeeklyPlan(string Arg);

        /// <summary>
        /// Binds Arg at teachers/web_deleteCellDetailsAdvancedWeeklyPlans.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deleteCellDetailsAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteCellDetailsAdvancedWeeklyPlans(string Arg);

        /// <summary>
        /// Sits at the root, not under teachers/, although it belongs to the advanced weekly plan
        /// routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "GetCellDetailsIDinAdvancedWeeklyPlansDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetCellDetailsIDinAdvancedWeeklyPlansDetails(string Arg);

        /// <summary>
        /// Also a root-level path, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "GetWeeklyPlanTypePerSchoolClass", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream GetWeeklyPlanTypePerSchoolClass(string Arg);

        /// <summary>
        /// Binds Args at parents/web_studentsParent_getRegistrationApproval.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_studentsParent_getRegistrationApproval", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_studentsParent_getRegistrationApproval(string Args);

        /// <summary>
        /// The parents/ approve step for clubs, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_approvalInClub", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approvalInClub(string Args);

        /// <summary>
        /// The undo counterpart of web_approvalInClub.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_unApprovalInClub", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_unApprovalInClub(string Args);

        /// <summary>
        /// Binds Args at parents/web_tuitionNotify.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_tuitionNotify", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_tuitionNotify(string Args);

        /// <summary>
        /// All three inputs come from the query string, for example
        /// ?Title=A&amp;Message=B&amp;FatherID=7, which binds FatherID as the string "7". A
        /// variable left out of the URL binds as null.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_tuitionNotifyTest?Title={Title}&Message={Message}&FatherID={FatherID}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_tuitionNotifyTest(string Title,string Message,string FatherID);

        /// <summary>
        /// The URL is export/appUsers, which drops the web_ prefix and the method's wording. It
        /// binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "export/appUsers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_exportAppUsers(string Args);

        /// <summary>
        /// Served at export/exportToExcel, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "export/exportToExcel", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_exportToExcel(string Args);

        /// <summary>
        /// The URL is stats/activeUsers, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "stats/activeUsers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_stats_getActiveUsers(string Args);

        /// <summary>
        /// Served at stats/inactiveUsers, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "stats/inactiveUsers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_stats_getInactiveUsers(string Args);

        /// <summary>
        /// Binds Args at stats/inactivePortalParents.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "stats/inactivePortalParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_stats_getInactivePortalParents(string Args);

        /// <summary>
        /// Served at stats/inactiveParents, separate from the portal variant above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "stats/inactiveParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_stats_getInactiveParents(string Args);

        /// <summary>
        /// ParentID comes from the query string, as in sendSMSLoginToParents?ParentID=5. No body
        /// parameter exists.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendSMSLoginToParents?ParentID={ParentID}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sendSMSLoginToParents(string ParentID);

        /// <summary>
        /// The template has no query part, so ParentID and UseMotherMobile are both read as string
        /// keys of the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendSMSParents_RENROTEC", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sendSMSParents_RENROTEC(string ParentID,string UseMotherMobile);

        /// <summary>
        /// Uses the same two body keys as the parents variant, ParentID and UseMotherMobile, at a
        /// different path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendSMSStudents_RENROTEC", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sendSMSStudents_RENROTEC(string ParentID, string UseMotherMobile);

        /// <summary>
        /// Sits under sis/ directly, not sis/transactions/ like the mark routes that follow.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/web_getMarksDetailsAmericanGrading", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getMarksDetailsAmericanGrading(string Arg);

        /// <summary>
        /// Binds Arg at sis/transactions/web_getMarksDetails.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_getMarksDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getMarksDetails(string Arg);

        /// <summary>
        /// Served at sis/transactions/web_saveStdMarks, separate from web_saveStudentMarks further
        /// down.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStdMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStdMarks(string Arg);

        /// <summary>
        /// Binds Arg at sis/transactions/web_saveStdSubMarks.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStdSubMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStdSubMarks(string Arg);

        /// <summary>
        /// Served at sis/transactions/web_getSubMarksDetails, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_getSubMarksDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getSubMarksDetails(string Arg);

        /// <summary>
        /// A separate ByExams segment, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_getSubMarksDetailsByExams", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getSubMarksDetailsByExams(string Arg);

        /// <summary>
        /// Binds Arg at sis/transactions/web_saveStdMarksDetails.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStdMarksDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStdMarksDetails(string Arg);

        /// <summary>
        /// The ByExams save counterpart, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStdMarksDetailsByExams", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStdMarksDetailsByExams(string Arg);

        /// <summary>
        /// Binds Arg at sis/transactions/web_saveTeacherStudentComments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveTeacherStudentComments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveTeacherStudentComments(string Arg);

        /// <summary>
        /// Served at sis/transactions/web_saveTeacherCommentBySubject, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveTeacherCommentBySubject", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveTeacherCommentBySubject(string Arg);

        /// <summary>
        /// A root-level path keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_checkConflict", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_checkConflict(string Arg);

        /// <summary>
        /// The path keeps the capital S of web_SaveHallsReservation. It binds Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_SaveHallsReservation", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_SaveHallsReservation(string Arg);

        /// <summary>
        /// Binds Arg at the root path web_DeleteHallsReservation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_DeleteHallsReservation", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_DeleteHallsReservation(string Arg);

        /// <summary>
        /// Served at the root path web_getHallsReservationsTimeline, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getHallsReservationsTimeline", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getHallsReservationsTimeline(string Arg);

        /// <summary>
        /// One route for both outcomes, so the choice between approving and rejecting has to be
        /// inside Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_ApproveOrRejectsReservation", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_ApproveOrRejectsReservation(string Arg);

        /// <summary>
        /// Binds Arg at the root path web_Get_HallReservationRequirementsDetails.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_Get_HallReservationRequirementsDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Get_HallReservationRequirementsDetails(string Arg);

        /// <summary>
        /// Declares RequestFormat Json explicitly and binds Args at
        /// sis/transactions/web_get_KG_Students.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_get_KG_Students", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_get_KG_Students(string Args);

        /// <summary>
        /// Also declares RequestFormat Json, with the capital L kept in
        /// web_Load_KG_StudentSubjects.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_Load_KG_StudentSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_Load_KG_StudentSubjects(string Args);

        /// <summary>
        /// Binds Args. It is distinct from web_saveStdMarks, which takes Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStudentMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentMarks(string Args);

        /// <summary>
        /// Declares RequestFormat Json and binds Args at
        /// sis/transactions/web_saveStudentSubjectNotes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_saveStudentSubjectNotes", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStudentSubjectNotes(string Args);

        /// <summary>
        /// A parents/ route keyed Args, separate from web_getStudentGrades.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_getStudentKGGrades", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentKGGrades(string Args);

        /// <summary>
        /// A root-level path keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_favouriteSection", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_favouriteSection(string Arg);

        /// <summary>
        /// Served at the root path web_getMenuSections, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getMenuSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getMenuSections(string Arg);

        /// <summary>
        /// Binds Args at the root path web_getAllQuizQuestions.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getAllQuizQuestions", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getAllQuizQuestions(string Args);

        /// <summary>
        /// Its own segment, separate from the route above, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_getAllQuizQuestionsDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getAllQuizQuestionsDetails(string Args);

        /// <summary>
        /// Binds Arg at the root path web_updateQuestionsEquations.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_updateQuestionsEquations", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateQuestionsEquations(string Arg);

        /// <summary>
        /// The choices counterpart of the questions route above, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "web_updateChoicesEquations", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_updateChoicesEquations(string Arg);

        /// <summary>
        /// Sits under the singular teacher/, not teachers/, so posting to
        /// teachers/web_saveSchoolFeedback finds no operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teacher/web_saveSchoolFeedback", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSchoolFeedback(string Args);

        /// <summary>
        /// Also under the singular teacher/ prefix, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teacher/web_saveSchoolFeedbackDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSchoolFeedbackDetails(string Args);

        /// <summary>
        /// Parameterless, unlike the root-level profile updates for parents and students, which
        /// bind Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "updateProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream updateProfile();


        /// <summary>
        /// The only route under profile/, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "profile/web_getFatherChildren", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getFatherChildren(string Arg);

        /// <summary>
        /// Parameterless, so no uploaded content is bound to an argument by the dispatcher.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_uploadProfileAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_uploadProfileAttachments();

        /// <summary>
        /// Also parameterless, and it pairs with the Args-keyed delete route below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_uploadStudentDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_uploadStudentDocuments();

        /// <summary>
        /// Binds Args at parents/web_deleteStudentDocuments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_deleteStudentDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteStudentDocuments(string Args);

        /// <summary>
        /// Parameterless, like the other parents/ upload routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_uploadFamilyDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_uploadFamilyDocuments();

        /// <summary>
        /// Binds Args at parents/web_deleteFamilyDocuments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "parents/web_deleteFamilyDocuments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteFamilyDocuments(string Args);

        /// <summary>
        /// The teachers/ path. students/web_getPagesSubjects maps to web_getStudentPagesSubjects.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getPagesSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getPagesSubjects(string Args);

        /// <summary>
        /// Parameterless at teachers/web_getPagesTest.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getPagesTest", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getPagesTest();

        /// <summary>
        /// The teachers/ path for web_getPages, while students/web_getPages maps to
        /// web_getStudentPages.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getPages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getPages(string Args);

        /// <summary>
        /// Binds Args at teachers/web_addPage.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_addPage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_addPage(string Args);

        /// <summary>
        /// Served at teachers/web_deletePage, separate from web_deletePageSection.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deletePage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deletePage(string Args);

        /// <summary>
        /// Binds Args at teachers/web_copyPage, separate from web_copyAllPages.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_copyPage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_copyPage(string Args);

        /// <summary>
        /// Served at teachers/web_savePage, while content goes through web_savePageContent.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_savePage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_savePage(string Args);

        /// <summary>
        /// Binds Args at teachers/web_savePageContent.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_savePageContent", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_savePageContent(string Args);

        /// <summary>
        /// Served at teachers/web_deletePageSection, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_deletePageSection", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deletePageSection(string Args);

        /// <summary>
        /// The URL is students/web_getPagesSubjects, and the Student in the C# name is not part of
        /// it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getPagesSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentPagesSubjects(string Args);

        /// <summary>
        /// Served at students/web_getPages, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getPages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentPages(string Args);

        /// <summary>
        /// Parameterless, so the uploaded file is not bound to an argument by the dispatcher.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_uploadPageFile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_uploadPageFile();

        /// <summary>
        /// Binds Args at teachers/web_copyBlock.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_copyBlock", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_copyBlock(string Args);

        /// <summary>
        /// Served at teachers/web_movePage, separate from web_moveBlock.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_movePage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_movePage(string Args);

        /// <summary>
        /// Binds Args at teachers/web_moveBlock.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_moveBlock", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_moveBlock(string Args);

        /// <summary>
        /// Served at teachers/web_savePageSort, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_savePageSort", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_savePageSort(string Args);

        /// <summary>
        /// Binds Args at teachers/web_sharePage.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_sharePage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_sharePage(string Args);

        /// <summary>
        /// Served at teachers/web_copyAllPages, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_copyAllPages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_copyAllPages(string Args);

        /// <summary>
        /// The URL is students/web_getMyCalendar. teachers/web_getMyCalendar maps to
        /// web_getTeacherMyCalendar.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "students/web_getMyCalendar", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getStudentMyCalendar(string Args);

        /// <summary>
        /// Binds Args at teachers/web_saveSubjectTheme.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_saveSubjectTheme", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSubjectTheme(string Args);

        /// <summary>
        /// The teachers/ calendar path. Its C# name adds Teacher, which the URL lacks.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "teachers/web_getMyCalendar", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getTeacherMyCalendar(string Args);

        /// <summary>
        /// The first of the sis/definitions/ routes, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_saveSectionSubject", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSectionSubject(string Arg);

        /// <summary>
        /// Binds Arg at sis/definitions/web_saveSubSubjects.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_saveSubSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSubSubjects(string Arg);

        /// <summary>
        /// Served at sis/definitions/web_deleteSubSubjects, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_deleteSubSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteSubSubjects(string Arg);

        /// <summary>
        /// A separate segment from web_saveSectionSubject, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_saveSectionSubjectAfterEditMark", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveSectionSubjectAfterEditMark(string Arg);

        /// <summary>
        /// Binds Arg at sis/definitions/web_deleteSectionSubject.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_deleteSectionSubject", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteSectionSubject(string Arg);

        /// <summary>
        /// Served at sis/definitions/web_deleteStudentApplicationForm, keyed Arg.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/definitions/web_deleteStudentApplicationForm", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_deleteStudentApplicationForm(string Arg);

        /// <summary>
        /// Binds the key Parameters, like web_getStudentsAbsence, under sis/transactions/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sis/transactions/web_getTeachersNotTakenAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_getTeachersNotTakenAbsence(string Parameters);

        /// <summary>
        /// The URL is annotation/web_getSlides, and the C# name swaps the web_ prefix for
        /// annotation_.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "annotation/web_getSlides", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream annotation_getSlides(string Args);

        /// <summary>
        /// Binds Args at annotation/web_saveAnnotation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "annotation/web_saveAnnotation", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream annotation_saveAnnotation(string Args);

        /// <summary>
        /// Served at annotation/web_getTeacherAnnotations, keyed Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "annotation/web_getTeacherAnnotations", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream annotation_web_getTeacherAnnotations(string Args);

        /// <summary>
        /// The URL is communication/saveConversationReply, with no web_ prefix. It binds Args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "communication/saveConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream communication_saveConversationReply(string Args);

        /// <summary>
        /// Binds Args at communication/updateConversationBadge.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "communication/updateConversationBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream communication_updateConversationBadge(string Args);

        /// <summary>
        /// Both inputs come from the query string, as in testPush?platform=a&amp;token=b. The order
        /// of the two variables in the request does not affect matching, and one left out binds as
        /// null.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "testPush?platform={platform}&token={token}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream testPush(string platform, string token);

    }

}
