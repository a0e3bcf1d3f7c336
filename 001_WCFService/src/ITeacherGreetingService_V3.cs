/*
 * Maps HTTP requests onto the operations of a WCF web service. The routes cover login and
 * profiles; class, subject, parent, student and administrator lists; daily homework; conversations
 * and announcements; resources, assignments and their submissions; clinic requests; class
 * meetings; absences; a weekly schedule; and a sendNotification call. The WCF web host matches
 * each request path against the UriTemplate values and the verb against Method. It then unwraps
 * the body member named after the parameter, calls the implementing class and sends the returned
 * Stream back as the response body. The contract keeps no state, and it imposes no order between
 * calls.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
namespace WCF.Service
{

    /// <summary>
    /// The service class must implement every operation here. The WebInvoke attributes take effect
    /// only when the service is exposed through WebHttpBinding with WebHttpBehavior, or through
    /// WebServiceHost. Each UriTemplate and verb pair must be unique in the contract: if two
    /// operations have equivalent paths and the same Method, the host throws when it opens. All
    /// operations except HANDLE_OPTIONS_REQUEST return Stream. A Stream result puts WCF into its
    /// raw mode, so the bytes the implementation writes are sent unchanged and ResponseFormat does
    /// not serialize them.
    /// </summary>
    [ServiceContract]
    public interface ITeacherGreetingService_V3
    {
        /// <summary>
        /// The "*" template matches any path, so this one operation can receive OPTIONS requests
        /// for every route, including paths that no other template names. It returns void, so the
        /// response has no body. Any headers or status code must be set on the outgoing response
        /// inside the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS",
                   UriTemplate = "*")]
        void HANDLE_OPTIONS_REQUEST();

        /// <summary>
        /// Only GET is dispatched here; a request with another verb on this path does not reach
        /// ping. The operation has no parameters, so it reads nothing from the request. Because the
        /// result is a Stream, ResponseFormat.Json does not encode it, and the contract itself sets
        /// no content type.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ping", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ping();

        /// <summary>
        /// Has the same shape as ping, on the path test. comm/test and comm/garnevo_test further
        /// down are different paths bound to different operations, so a call to test never reaches
        /// them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream test();

        /// <summary>
        /// Method "*" accepts any HTTP verb on this path. With WrappedRequest, the body must be an
        /// object whose member is named after the parameter, here the capitalised Args; in JSON
        /// that is {"Args": "..."}. A body keyed "args" does not fill this parameter, because
        /// wrapped member names are matched against parameter names exactly.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "checkUpdate", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream checkUpdate(string Args);       

        /// <summary>
        /// No parameter is declared, so nothing in a request body is passed to the method as an
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getSystemParameters", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSystemParameters();

        /// <summary>
        /// login binds the wrapper member Args, as checkUpdate does, not args. A client that posts
        /// to several routes in this contract must use the right casing for each one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "login", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream login(string Args);

        /// <summary>
        /// Uses the same capitalised Args member as login. The two paths are separate templates, so
        /// either one can change without affecting the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "loginWithEmail", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream loginWithEmail(string Args);

        /// <summary>
        /// getProfile is the last route before the shared/ group to take a capitalised Args. Every
        /// shared/ route below binds the lowercase args member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getProfile(string Args);

        /// <summary>
        /// The shared/ routes come in teacher and admin forms that differ in one path segment.
        /// shared/teacher/classSections and shared/admin/classSections are separate templates bound
        /// to separate methods, so a request to one never reaches the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSections(string args);

        /// <summary>
        /// Binds the lowercase args member; a body keyed Args is not matched to this parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSubjects(string args);

        /// <summary>
        /// Admin form of the class-sections path, with the same args member name as the teacher
        /// form.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSections(string args);

        /// <summary>
        /// Admin form of shared/teacher/classSubjects; it also binds args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSubjects(string args);

        /// <summary>
        /// This path has no teacher or admin segment and sits directly under shared/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetParents(string args);
        
        /// <summary>
        /// subjectUnits is declared only in the teacher form. No shared/admin/subjectUnits template
        /// exists, so such a request matches no operation here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/subjectUnits", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherSubjectUnits(string args);
        
        /// <summary>
        /// subjectTeachers is declared only in the admin form. No shared/teacher/subjectTeachers
        /// template exists.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/subjectTeachers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminSubjectTeachers(string args);

        /// <summary>
        /// Like getParents, the getStudents, getAdministrators and getClassKPIs paths sit directly
        /// under shared/ with no role segment, and each binds args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetStudents(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getAdministrators", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetAdministrators(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getClassKPIs", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetClassKPIs(string args);

        /// <summary>
        /// A top-level path outside shared/, and it goes back to the capitalised Args member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "saveDeviceToken", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveDeviceToken(string Args);

        /// <summary>
        /// The template is spelled notif/getBagdes, while the method is notif_getBadges. Clients
        /// must request notif/getBagdes; a request to notif/getBadges matches no template in this
        /// contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "notif/getBagdes", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream notif_getBadges(string args);

        /// <summary>
        /// Each of the four dailyHomework routes binds one args member. getDailyHomeworkBlank and
        /// getDailyHomework are separate paths. A request to one cannot land on the other, because
        /// UriTemplate compares whole path segments, not prefixes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomeworkBlank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomeworkBlank(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomework(string args);

        /// <summary>
        /// Save and delete accept any verb, like the reads above. The contract does not limit
        /// writes to POST or DELETE, so a GET on these paths is also dispatched to them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/saveDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_saveDailyHomework(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/deleteDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_deleteDailyHomework(string args);

        /// <summary>
        /// The unprefixed conversation list routes split by audience (Students or Parent) and by
        /// caller (TeacherId or Admin). That gives four paths, each with its own template and
        /// method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByAdmin(string args);


        /// <summary>
        /// ThreadsByMasterId here and ByMasterId further down share a suffix but are different
        /// paths bound to different methods.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsThreadsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsThreadsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_saveConversationReply(string args);

        /// <summary>
        /// Reading and updating conversation badges use two separate paths, each taking args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getConversationBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateConversationBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateConversationBadge(string args);


        /// <summary>
        /// Of the announcement routes, four take args: getAnnouncements,
        /// getAnnouncementAttachments, getAnnouncementSeenList and deleteAnnouncement.
        /// saveAnnouncement and updateAnnouncement declare no parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncementAttachments(string args);

        /// <summary>
        /// No parameter is declared, so WCF binds no body member here. Data sent with the request
        /// is not passed to the method as an argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_saveAnnouncement();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementSeenList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncementSeenList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/deleteAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_deleteAnnouncement(string args);

        /// <summary>
        /// Declared without parameters, like saveAnnouncement, so nothing from the body is bound.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateAnnouncement();

        /// <summary>
        /// comm/test is its own path, distinct from the top-level test route, and it takes no
        /// arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_test();

        /// <summary>
        /// The "garnevo_" routes sit beside the unprefixed comm/ routes of the same names. Each pair
        /// consists of separate paths and separate methods, so changing one route leaves its
        /// counterpart untouched.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsByTeacherId(string args);

        /// <summary>
        /// Same shape as comm/getStudentsConversationsByAdmin, with the garnevo_ prefix on the last
        /// segment and the same args member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsByAdmin(string args);

        /// <summary>
        /// Parent-conversation list for a teacher in the garnevo_ form, bound to its own method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByAdmin(string args);


        /// <summary>
        /// Thread lookups in the garnevo_ form follow the same pattern: one args member and a path
        /// separate from the unprefixed one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsThreadsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsThreadsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByMasterId(string args);

        /// <summary>
        /// Saving a reply in the garnevo_ form binds args, just as the unprefixed
        /// comm/saveConversationReply does.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_saveConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_saveConversationReply(string args);

        /// <summary>
        /// The garnevo_ badge read and update routes are separate paths, each taking args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getConversationBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateConversationBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_updateConversationBadge(string args);


        /// <summary>
        /// This delete route exists only in the "garnevo_" form. There is no unprefixed
        /// comm/deleteConversationReply template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_deleteConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_deleteConversationReply(string args);

        /// <summary>
        /// The garnevo_ announcement routes follow the unprefixed set: saveAnnouncement and
        /// updateAnnouncement further down again declare no parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncementAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAnnouncementAttachments(string args);

        /// <summary>
        /// Takes no argument, so nothing from the request body is bound here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_saveAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_saveAnnouncement();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncementSeenList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAnnouncementSeenList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_deleteAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_deleteAnnouncement(string args);

        /// <summary>
        /// Declared without parameters, like comm/garnevo_saveAnnouncement.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_updateAnnouncement();

        /// <summary>
        /// getNewConversationParents and getSubjectsList exist only in the garnevo_ form; no
        /// unprefixed comm/ template uses these names.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getNewConversationParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getNewConversationParents(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getSubjectsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getSubjectsList(string args);

        /// <summary>
        /// comm/garnevo_test is a path distinct from comm/test and test, and it takes no arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_test();


        /// <summary>
        /// In the method names for the resources, assignments, clinic, broadcast and absence
        /// routes, "garnevo" is joined without an underscore. The templates keep "garnevo_". The method
        /// name does not affect the URL; only the template does.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getClassResources", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetClassResources(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getResourceAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetResourceAttachments(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getResourceActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetResourceActivityLog(string args);

        /// <summary>
        /// resources/garnevo_saveResource declares no parameter. Every other resource route takes
        /// args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_saveResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoSaveResource();

        /// <summary>
        /// resources/ and assignments/ each declare their own garnevo_getCustomStudentsList. The
        /// last segment is the same but the first differs, so they are different templates bound to
        /// different methods.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getCustomStudentsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetCustomStudentsList(string args);

        /// <summary>
        /// The delete route takes args and, like the other routes, accepts any verb.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_deleteResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoDeleteResource(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getClassAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetClassAssignments(string args);

        /// <summary>
        /// saveAssignment declares no parameter, like saveResource, so no body member is bound.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_saveAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoSaveAssignment();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentAttachments(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_deleteAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoDeleteAssignment(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getCustomStudentsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetCustomStudentsList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentActivityLog(string args);

        /// <summary>
        /// The template uses the spelling Submitions, and the request path must use it too. The
        /// attachments route below has the same spelling.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getStudentsAssignmentsSubmitions", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetStudentsAssignmentsSubmitions(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getStudentsSubmitionsAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetStudentsSubmitionsAttachments(string args);

        /// <summary>
        /// Saving a submission grade binds args, unlike saveAssignment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_saveAssignmentSubmissionGrade", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoSaveAssignmentSubmissionGrade(string args);

        /// <summary>
        /// Submission count, status update and seen update are three separate paths, each binding
        /// args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentSubmissionCount", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentSubmissionCount(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_updateAssignmentStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoUpdateAssignmentStatus(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_updateSeenAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoUpdateSeenAssignment(string args);

        /// <summary>
        /// Both clinic routes take args. Unlike the resource and assignment save routes,
        /// clinic/garnevo_saveRequest declares a parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "clinic/garnevo_getRequests", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream clinic_garnevoGetRequests(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "clinic/garnevo_saveRequest", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream clinic_garnevoSaveRequest(string args);

        /// <summary>
        /// getClassMeetings and getRunningClassMeetings are separate paths; a request to one never
        /// reaches the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getClassMeetings", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetClassMeetings(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getRunningClassMeetings", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetRunningClassMeetings(string args);

        /// <summary>
        /// saveMeeting and endMeeting declare no parameter. deleteMeeting, like the read routes,
        /// takes args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_saveMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoSaveMeeting();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getMeetingActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetMeetingActivityLog(string args);

        /// <summary>
        /// Takes no argument, like saveMeeting.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_endMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoEndMeeting();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_deleteMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoDeleteMeeting(string args);

        /// <summary>
        /// The absence routes all bind args.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getSchedule", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetSchedule(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getScheduleStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetScheduleStudents(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getAbsenceReasons", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetAbsenceReasons(string args);

        /// <summary>
        /// The per-schedule absence save; the all-day variant has its own path below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_saveAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoSaveAbsence(string args);

        /// <summary>
        /// The all-day save is a separate route from absence/garnevo_saveAbsence. Both take the same
        /// "args" member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_saveAbsenceAllDay", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoSaveAbsenceAllDay(string args);

        /// <summary>
        /// Class list for the absence area, separate from the shared/ class-section routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getClasses", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetClasses(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getAbsenceAllDay", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetAbsenceAllDay(string args);

        /// <summary>
        /// This method name keeps the underscore after "garnevo", unlike the other schedule-area
        /// style.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "schedule/garnevo_getSectionSubjectScheduleWeekly", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream schedule_garnevo_getSectionSubjectScheduleWeekly(string args);

        /// <summary>
        /// The only template with a query string. teacherID, title and message are bound from the
        /// query by name: sendNotification?teacherID=7&amp;title=Hi&amp;message=Test passes "7",
        /// "Hi" and "Test", URL-decoded. All three parameters come from the URI, so WrappedRequest
        /// has no body member left to bind. The order of the query pairs in the request does not
        /// matter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendNotification?teacherID={teacherID}&title={title}&message={message}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sendNotification(string teacherID, string title, string message);
    }

}
