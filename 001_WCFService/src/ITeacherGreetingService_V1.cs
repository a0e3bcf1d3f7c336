/*
 * Declares the WCF REST contract for a school service covering login, profile, class and subject
 * lookups, parent lists, daily homework, and conversations and announcements. Each operation maps
 * one URI under the service base address to a method, and the implementing class supplies the
 * behaviour. Routes are grouped by prefix: shared/, dailyHomework/ and comm/. The C# method name
 * repeats the route, with underscores in place of slashes. Every data operation returns a Stream,
 * so the implementation writes the response bytes itself instead of having WCF serialize a typed
 * return value.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using System.Web.SessionState;
using Google.Apis.Auth.OAuth2;
using Amazon.S3;
using Amazon.S3.Model;
using System.Web.Configuration;
using FirebaseAdmin;
using Google.Apis.Auth.OAuth2;
using System.Data.SqlClient;
using AdvancedStringBuilder;
using System.Web.Script.Serialization;
using RestSharp;
using System.Net.Mail;
using Newtonsoft.Json.Serialization;
using System.Security.Policy;
using System.Runtime.Remoting;
using Amazon.Auth.AccessControlPolicy;
using System.Web.UI;
using System.Xml.Schema;

namespace WCF.Service
{
    /// <summary>
    /// Every member here is exposed over WebHttp. Apart from OPTIONS and ping, the operations
    /// declare Method = "*", so any HTTP verb reaches them. A client can therefore POST a JSON body
    /// to any of these routes.
    /// </summary>
    [ServiceContract]
    public interface ITeacherGreetingService_V1
    {
        /// <summary>
        /// The "*" template matches any path, so an OPTIONS request to any route can land here,
        /// such as a browser's CORS preflight. It returns void, so WCF sends the reply with no
        /// body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void HANDLE_OPTIONS_REQUEST();

        /// <summary>
        /// This is the only GET-only data route, and it takes no input. WrappedRequest has nothing
        /// to unwrap here because no parameters are bound.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ping",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream ping();

        /// <summary>
        /// With WrappedRequest, a JSON request body is an object whose keys are the parameter
        /// names. The string value must therefore arrive under the key "Args", spelled as the
        /// parameter is. The four operations that use "Args" differ from the lower-case "args" used
        /// from sharedTeacherClassSections onward. Renaming either parameter changes the key
        /// clients must send.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "checkUpdate",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream checkUpdate(string Args);

        /// <summary>
        /// Takes no parameter, so no value from the request body is bound to this method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getSystemParameters",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream getSystemParameters();

        /// <summary>
        /// Like checkUpdate, this expects its single string under the key "Args". The content of
        /// that string is interpreted only by the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "login",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream login(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "loginWithEmail",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream loginWithEmail(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getProfile",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream getProfile(string Args);

        /// <summary>
        /// The shared/teacher and shared/admin routes come in matching pairs for class sections and
        /// class subjects. Each takes one string under the key "args". Adding a route here also
        /// needs a matching public method on the implementing class, or the service will not build.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSections",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSections(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSubjects",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSubjects(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSections",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSections(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSubjects",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSubjects(string args);

        /// <summary>
        /// Like the other shared routes, this takes its one string under the key "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getParents",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetParents(string args);

        /// <summary>
        /// The dailyHomework/ routes form a set: fetch a blank record, fetch existing records,
        /// save, and delete. Each takes one "args" string whose layout is decided by the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomeworkBlank",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomeworkBlank(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomework",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomework(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/saveDailyHomework",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_saveDailyHomework(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/deleteDailyHomework",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_deleteDailyHomework(string args);

        /// <summary>
        /// The comm/ conversation routes come in student and parent variants. Each variant is keyed
        /// by teacher id, by admin, or by a master id. The ThreadsByMasterId routes are separate
        /// operations from the plain ByMasterId ones, so each needs its own implementation method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByTeacherId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByAdmin",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByTeacherId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByAdmin",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsThreadsByMasterId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsThreadsByMasterId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsThreadsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByMasterId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByMasterId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByMasterId",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByMasterId(string args);

        /// <summary>
        /// Takes its reply data as the single "args" string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveConversationReply",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_saveConversationReply(string args);

        /// <summary>
        /// The two badge routes, getConversationBadges and updateConversationBadge, each take one
        /// "args" string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getConversationBadges",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateConversationBadge",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateConversationBadge(string args);

        /// <summary>
        /// The announcement read routes for the list and attachments take one "args" string each.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncements",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementAttachments",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncementAttachments(string args);

        /// <summary>
        /// Takes no parameter, so WCF binds nothing from the request body to this method. Any
        /// posted content has to be read by the implementation directly rather than arriving as
        /// "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveAnnouncement",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_saveAnnouncement();

        /// <summary>
        /// Takes one "args" string, like the other read-style announcement routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementSeenList",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncementSeenList(string args);

        /// <summary>
        /// Takes one "args" string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/deleteAnnouncement",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_deleteAnnouncement(string args);

        /// <summary>
        /// Like saveAnnouncement, this has no bound parameter. It differs from the neighbouring
        /// announcement routes, which receive an "args" string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateAnnouncement",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateAnnouncement();

        /// <summary>
        /// Takes no parameter and accepts any verb at comm/test. Its response is whatever Stream
        /// the implementation returns.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/test",
                   BodyStyle = WebMessageBodyStyle.WrappedRequest,
                   ResponseFormat = WebMessageFormat.Json)]
        Stream comm_test();
    }
}
