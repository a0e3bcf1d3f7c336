/*
 * Declares the HTTP interface of a WCF service. When it is hosted with the webHttp behavior, the
 * UriTemplate picks the operation for a request path and the wrapped request body is unpacked into
 * the named string parameters. A JSON body for login, for example, is {"Args": "..."}. Every
 * operation returns a Stream that carries the raw response body. Operations group by path prefix:
 * session and profile calls, shared class lookups split into teacher and admin paths,
 * notifications, daily homework, and conversation and announcement calls. The conversation and
 * announcement calls are declared twice, once plain and once under a "garnevo_" prefix.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;
using System.Web;

namespace WCF.Service
{
    /// <summary>
    /// Returning Stream means WCF does not run its JSON serializer on results and sends whatever
    /// bytes the implementation writes. ResponseFormat therefore does not shape the body, and the
    /// content type comes from the implementation or falls back to a generic binary type.
    /// </summary>
    [ServiceContract]
    public interface ITeacherGreetingService_V2
    {
        /// <summary>
        /// The "*" template matches any path, so OPTIONS requests to every route under the service,
        /// the verb browsers use for CORS preflight checks, are routed here. The void return gives
        /// the reply an empty body, so any headers it carries must be added by the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void HANDLE_OPTIONS_REQUEST();


        /// <summary>
        /// Unlike most operations here, ping and test accept only GET. Another verb on these paths
        /// is turned away by the WCF dispatcher and never reaches the method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ping", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream ping();

        /// <summary>
        /// Takes no parameter, so nothing from the request is bound to the call.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "test", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream test();


        /// <summary>
        /// Method "*" lets any verb reach this path. With WrappedRequest, the body member must be
        /// named "Args" with a capital A, because wrapped member names are matched against
        /// parameter names. Several later operations use lowercase "args" instead, so renaming a
        /// parameter changes what clients must send.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "checkUpdate", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream checkUpdate(string Args);

        /// <summary>
        /// Has no parameter, so a body sent with the request is not bound to anything in the
        /// signature.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getSystemParameters", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream getSystemParameters();


        /// <summary>
        /// Expects the same single wrapped "Args" member as checkUpdate.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "login", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream login(string Args);

        /// <summary>
        /// A separate route from login with the same one-string shape, so the two can only be told
        /// apart by path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "loginWithEmail", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream loginWithEmail(string Args);


        /// <summary>
        /// Also binds "Args" with a capital A, unlike the lowercase "args" used by the shared
        /// lookups below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getProfile", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream getProfile(string Args);


        /// <summary>
        /// The teacher and admin variants of each shared lookup are distinct paths with identical
        /// signatures, so the caller selects the variant purely by URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSections", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sharedTeacherClassSections(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSubjects", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sharedTeacherClassSubjects(string args);

        /// <summary>
        /// The admin counterpart of shared/teacher/classSections, taking the same lowercase "args"
        /// member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSections", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sharedAdminClassSections(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSubjects", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sharedAdminClassSubjects(string args);

        /// <summary>
        /// Sits directly under "shared/" with no teacher or admin segment, so one route serves
        /// both.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getParents", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sharedGetParents(string args);


        /// <summary>
        /// Binds "Args" with a capital A, so clients must send that exact member name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "saveDeviceToken", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream saveDeviceToken(string Args);



        /// <summary>
        /// The route clients call is the template text exactly as written, "notif/getBagdes", not
        /// the method name. Changing the template alters the public URI even if the method keeps
        /// its name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "notif/getBagdes", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream notif_getBadges(string args);



        /// <summary>
        /// Method names use "_" where the path uses "/". Only the UriTemplate decides the route, so
        /// renaming a method leaves its URI unchanged.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomeworkBlank", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream dailyHomework_getDailyHomeworkBlank(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomework", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream dailyHomework_getDailyHomework(string args);


        /// <summary>
        /// Save and delete share the dailyHomework prefix with the two reads. All four bind one
        /// lowercase "args" member, so the body shape gives no hint of which action is meant and
        /// only the path does.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/saveDailyHomework", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream dailyHomework_saveDailyHomework(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/deleteDailyHomework", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream dailyHomework_deleteDailyHomework(string args);


        




        /// <summary>
        /// The conversation lists come in pairs, teacher-id and admin, for both students and
        /// parents. Each member of a pair is its own route with the same one-string signature.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByTeacherId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getStudentsConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByAdmin", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getStudentsConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByTeacherId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getParentConversationsByTeacherId(string args);

        /// <summary>
        /// Completes the admin side of the parent conversation lists.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByAdmin", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getParentConversationsByAdmin(string args);



        /// <summary>
        /// The thread lookups key on a master id, and the students and parents variants are
        /// separate routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsThreadsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getStudentsConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsThreadsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getParentConversationsThreadsByMasterId(string args);



        /// <summary>
        /// These master-id lookups sit at paths different from the ThreadsByMasterId ones above, so
        /// the two kinds of request stay apart even though both take one "args" member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getStudentsConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getParentConversationsByMasterId(string args);



        /// <summary>
        /// Replies are posted through the same one-string wrapped body as the reads.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveConversationReply", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_saveConversationReply(string args);



        /// <summary>
        /// The get and update badge calls are separate routes with the same signature.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getConversationBadges", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateConversationBadge", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_updateConversationBadge(string args);


        /// <summary>
        /// Reads of announcements and their attachments bind a lowercase "args" member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncements", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementAttachments", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getAnnouncementAttachments(string args);

        /// <summary>
        /// Takes no parameter, unlike the other announcement calls. Whatever the request carries,
        /// it is not delivered through the method signature.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_saveAnnouncement();


        /// <summary>
        /// Binds one lowercase "args" member, like the other announcement reads.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementSeenList", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_getAnnouncementSeenList(string args);

        /// <summary>
        /// Delete binds "args" like the reads, while save and update around it take nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/deleteAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_deleteAnnouncement(string args);

        /// <summary>
        /// Has no bound parameter, the same as comm/saveAnnouncement.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_updateAnnouncement();


        /// <summary>
        /// Together with "test" and "garnevo_test", this is a parameterless operation reachable
        /// with any verb.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/test", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_test();






        /// <summary>
        /// Operations from here on repeat the conversation and announcement paths with a "garnevo_"
        /// prefix; each prefixed path is its own URI, so clients choose between the two sets by
        /// path alone.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByTeacherId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getStudentsConversationsByTeacherId(string args);

        /// <summary>
        /// Each "garnevo_" route is independent of its unprefixed twin. Editing one template or
        /// signature leaves the other reachable at its old path with its old shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByAdmin", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getStudentsConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByTeacherId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getParentConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByAdmin", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getParentConversationsByAdmin(string args);



        /// <summary>
        /// The prefixed thread lookups mirror the plain ones and still key on a master id.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsThreadsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getStudentsConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsThreadsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getParentConversationsThreadsByMasterId(string args);



        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getStudentsConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByMasterId", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getParentConversationsByMasterId(string args);



        /// <summary>
        /// The prefixed reply route binds the same lowercase "args" member as its plain twin.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_saveConversationReply", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_saveConversationReply(string args);



        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getConversationBadges", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateConversationBadge", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_updateConversationBadge(string args);


        /// <summary>
        /// The prefixed announcement reads take "args", as the unprefixed ones do.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncements", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncementAttachments", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getAnnouncementAttachments(string args);

        /// <summary>
        /// Like comm/saveAnnouncement, the prefixed save declares no parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_saveAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_saveAnnouncement();


        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncementSeenList", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getAnnouncementSeenList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_deleteAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_deleteAnnouncement(string args);

        /// <summary>
        /// The prefixed update also declares no parameter, matching its plain twin.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateAnnouncement", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_updateAnnouncement();


        /// <summary>
        /// This operation and getSubjectsList exist only under the "garnevo_" prefix and have no
        /// unprefixed counterpart in this contract.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getNewConversationParents", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getNewConversationParents(string args);

        /// <summary>
        /// Takes the same single lowercase "args" member as the rest of the prefixed group.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getSubjectsList", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_getSubjectsList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_test", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream comm_garnevo_test();


        /// <summary>
        /// All three parameters come from the query string by template variable name, so no body
        /// member is bound. For example,
        /// sendNotification?teacherID=5&amp;title=Hi&amp;message=Done%21 calls the method with "5",
        /// "Hi" and "Done!", since query values are URL-decoded. A variable left out of the query
        /// string arrives as null.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendNotification?teacherID={teacherID}&title={title}&message={message}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        Stream sendNotification(string teacherID, string title, string message);





    }        
}
