/*
 * Declares the HTTP surface of a WCF web service as one service contract. Each operation pairs a
 * UriTemplate route with the method the service class implements, so a request is dispatched by
 * matching its path to a template and then calling that method. Nearly all routes accept any HTTP
 * verb and use a wrapped request body: a JSON body carries one member per parameter, named exactly
 * as the parameter. All but the OPTIONS handler answer with a Stream, whose bytes WCF writes as
 * the response body without serializing them. Routes are grouped by a leading path segment such as
 * comm/, assignments/ or advancedWeeklyPlans/, and some sit at the service root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace WCF.Service
{
    /// <summary>
    /// Marks the interface as the WCF contract. No Name or Namespace is given, so WCF uses its
    /// defaults. The URLs clients call come from the endpoint's base address plus each UriTemplate,
    /// not from the method names.
    /// </summary>
    [ServiceContract]
    public interface ITeacherGreetingService_V4
    {

        #region Common
        /// <summary>
        /// This is the one route whose verb is fixed to OPTIONS and whose template is "*", which
        /// matches any path under the endpoint. It takes no input and, being void, returns no
        /// response body, so whatever it tells the caller goes through status and headers.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void HANDLE_OPTIONS_REQUEST();
        #endregion Common

        #region BipScheduleTableRowHolder
        /// <summary>
        /// Only GET is accepted on this path, unlike the "*" routes below. With no parameters there
        /// is nothing for WrappedRequest to unwrap, and the returned Stream is written as the raw
        /// body rather than as serialized JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ping", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream ping();

        /// <summary>
        /// Root path "test" is its own route, separate from "comm/test" and "comm/garnevo_test"
        /// further down, and each reaches a different method. Like ping, it answers GET only.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream test();

        #endregion BipScheduleTableRowHolder

        #region TeacherGreet

        #region Login
        /// <summary>
        /// Method "*" lets any HTTP verb reach this path. The parameter is named "Args", so a
        /// wrapped JSON body must carry a member with exactly that name. Because the parameter is
        /// typed string, that member's value must be a JSON string, and structured input travels as
        /// text inside it. For example, a body of {"Args":"text"} delivers "text" as the argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "checkUpdate", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream checkUpdate(string Args);

        /// <summary>
        /// No parameter is declared, so nothing in a request body is passed to the method. A client
        /// can call it with any verb and no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getSystemParameters", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getSystemParameters();

        /// <summary>
        /// Takes the same capital "Args" member as checkUpdate. The shared/ and feature routes
        /// below name their parameter lowercase "args". Wrapped members are matched by exact name,
        /// so a request body built for one group does not bind in the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "login", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream login(string Args);

        /// <summary>
        /// A distinct path from login with the same one-string "Args" input. Which method runs
        /// depends only on the path segment, not on anything inside the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "loginWithEmail", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream loginWithEmail(string Args);

        /// <summary>
        /// Sits at the service root and takes "Args", matching the login routes rather than the
        /// shared/ group that follows.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "getProfile", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getProfile(string Args);

        /// <summary>
        /// Opens the shared/ routes, which take lowercase "args". The teacher/ and admin/ segments
        /// make separate routes: shared/teacher/classSections and shared/admin/classSections reach
        /// two different methods, so each side can be changed without touching the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSections(string args);

        /// <summary>
        /// Teacher counterpart of shared/admin/classSubjects; the two paths differ only in their
        /// middle segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/classSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherClassSubjects(string args);

        /// <summary>
        /// Admin form of classSections. The admin segment is part of the literal path, so the
        /// variant is chosen by URL before any body member is read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSections", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSections(string args);

        /// <summary>
        /// Admin form of classSubjects, paired with shared/teacher/classSubjects.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/classSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminClassSubjects(string args);

        /// <summary>
        /// shared/getParents has no teacher/ or admin/ segment, so it is a single route with no
        /// role variant in its path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetParents(string args);

        /// <summary>
        /// Only a teacher/ form of subjectUnits is declared here; there is no
        /// shared/admin/subjectUnits route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/teacher/subjectUnits", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedTeacherSubjectUnits(string args);

        /// <summary>
        /// The reverse of subjectUnits: only an admin/ form of subjectTeachers exists, with no
        /// teacher/ counterpart.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/admin/subjectTeachers", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedAdminSubjectTeachers(string args);

        /// <summary>
        /// Like getParents, this is a single shared/ route without a role segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetStudents(string args);

        /// <summary>
        /// Uses the same lowercase "args" member as the other shared/ routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getAdministrators", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetAdministrators(string args);

        /// <summary>
        /// Takes "args" like its neighbours. Unlike the two routes after it, it declares a
        /// parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getClassKPIs", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetClassKPIs(string args);

        /// <summary>
        /// No parameter is declared, so nothing in the request body reaches this method as an
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getExamNames", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetExamNames();

        /// <summary>
        /// Parameterless like getExamNames. These two are the only shared/ routes without an "args"
        /// member.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "shared/getSemesters", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sharedGetSemesters();
        #endregion Login
        #endregion End TeacherGreet

        #region DalvoNixPortal

        #region Device Token
        /// <summary>
        /// Root path with a capital "Args" member, the same casing as the login routes, although it
        /// is declared apart from them.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "saveDeviceToken", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveDeviceToken(string Args);
        #endregion Device Token

        #region Badges
        /// <summary>
        /// The route segment is spelled "getBagdes" while the method is notif_getBadges. Dispatch
        /// compares the path text, so clients must call the path as the template spells it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "notif/getBagdes", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream notif_getBadges(string args);
        #endregion Badges

        #region Daily Homework
        /// <summary>
        /// Every dailyHomework/ route takes lowercase "args" except the WithAttachments save, which
        /// takes none.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomeworkBlank", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomeworkBlank(string args);

        /// <summary>
        /// Separate path from getDailyHomeworkBlank. The two share the "args" member name, so only
        /// the path decides which method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomework(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/getDailyHomeworkAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_getDailyHomeworkAttachments(string args);

        /// <summary>
        /// Takes its input as the "args" string. The sibling saveDailyHomeworkWithAttachments route
        /// is a different method with no parameter at all.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/saveDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_saveDailyHomework(string args);

        /// <summary>
        /// No parameter is declared, so WCF passes nothing from the request body into this call as
        /// an argument. The method name ends in "_WithAttachments", while the route segment is
        /// saveDailyHomeworkWithAttachments without the underscore.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/saveDailyHomeworkWithAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_saveDailyHomework_WithAttachments();

        /// <summary>
        /// Delete shares the "args" member with the other daily homework routes; the path alone
        /// selects it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dailyHomework/deleteDailyHomework", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dailyHomework_deleteDailyHomework(string args);
        #endregion Daily Homework

        #region Communication
        /// <summary>
        /// The conversation reads come as student and parent pairs named for teacher id, admin and
        /// master id, plus a ThreadsByMasterId form for each side. That makes eight routes in all,
        /// each with its own method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getStudentsConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getStudentsConversationsByTeacherId(string args);

        /// <summary>
        /// Admin counterpart of getStudentsConversationsByTeacherId. Both take "args" and differ
        /// only by path.
        /// </summary>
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
        /// ThreadsByMasterId and ByMasterId are separate routes for each side. A student thread
        /// request and a student conversation request therefore reach different methods, despite
        /// sharing the master id naming.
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

        /// <summary>
        /// Parent by-master-id read. With its student twin, it closes the eight conversation reads
        /// of this group.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getParentConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getParentConversationsByMasterId(string args);

        /// <summary>
        /// The reply save under comm/ takes "args". The attachment form of the reply save is
        /// declared at the service root instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/saveConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_saveConversationReply(string args);

        /// <summary>
        /// Unlike comm/saveConversationReply, this template has no comm/ prefix, so the path is
        /// saveConversationReplyWithAttachments at the root. It declares no parameter, so the
        /// request body is not bound to any argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "saveConversationReplyWithAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream saveConversationReplyWithAttachments();

        /// <summary>
        /// Badge read and badge update are two routes, and both carry their input in "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getConversationBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateConversationBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateConversationBadge(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/getAnnouncementAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_getAnnouncementAttachments(string args);

        /// <summary>
        /// Saving an announcement declares no parameter, like updateAnnouncement, so its input is
        /// not bound from the body by WCF. The delete and read routes take "args".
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
        /// Parameterless, matching saveAnnouncement; both announcement-writing routes under comm/
        /// take no argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/updateAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_updateAnnouncement();

        /// <summary>
        /// comm/test is distinct from the root "test" route. That one is GET only, while this one
        /// accepts any verb.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_test();
        #endregion Communication

        #region K-Inar Portal Communication
        /// <summary>
        /// Communication Service to the K-Inar Portal
        /// </summary>
        /// <param name="args">
        /// {
        ///     teacherId,
        ///     studentName
        /// }
        /// </param>
        /// <returns>
        /// Student's Conversations List (Thread's Summary)
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsByTeacherId(string args);

        /// <summary>
        /// The comm/garnevo_ routes repeat the conversation and announcement routes under a
        /// garnevo_ prefix. Each is a separate template and method, so the two families are routed
        /// independently of each other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getStudentsConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getStudentsConversationsByAdmin(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByTeacherId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByTeacherId(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByAdmin", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByAdmin(string args);

        /// <summary>
        /// Threads by master id for students; the parent threads read has its own route just after
        /// it.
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

        /// <summary>
        /// Closes the eight garnevo_ conversation reads, which match the comm/ set one for one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getParentConversationsByMasterId", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getParentConversationsByMasterId(string args);

        /// <summary>
        /// The reply save in this family takes "args", unlike the root-level attachment reply save,
        /// which takes none.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_saveConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_saveConversationReply(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getConversationBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getConversationBadges(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateConversationBadge", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_updateConversationBadge(string args);

        /// <summary>
        /// There is no comm/deleteConversationReply; deleting a reply is declared only in the
        /// garnevo_ family.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_deleteConversationReply", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_deleteConversationReply(string args);

        /// <summary>
        /// Announcements read under comm/. The parent announcement read is declared separately just
        /// below, with a different path form.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAnnouncements(string args);

        /// <summary>
        /// This template has no "comm/" prefix and uses underscores, so the path is
        /// "comm_garnevo_get_parent_Announcements" at the service root rather than under comm/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm_garnevo_get_parent_Announcements", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_get_parent_Announcements(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAnnouncementAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAnnouncementAttachments(string args);

        /// <summary>
        /// Like comm/saveAnnouncement, this save declares no parameter.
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
        /// The update is also parameterless, matching the save above it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_updateAnnouncement", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_updateAnnouncement();

        /// <summary>
        /// The new-conversation lists come in parent and student forms, plus
        /// getAllConversationParents. Only parents have an all-list route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getNewConversationParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getNewConversationParents(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getAllConversationParents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getAllConversationParents(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getNewConversationStudents", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getNewConversationStudents(string args);

        /// <summary>
        /// This subjects list sits in the comm/ family, while other subject lookups are under
        /// shared/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getSubjectsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_getSubjectsList(string args);

        /// <summary>
        /// Third test route: root "test" answers GET only, while comm/test and this one accept any
        /// verb.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_test", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevo_test();


        #endregion K-Inar Portal Communication

        #region Conversation Feedback
        /// <summary>
        /// The parameter is "Arg", singular and capitalized, so the wrapped body member must be
        /// "Arg". A member named "args" or "Args" does not match it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "dl_getConversationInfo", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream dl_getConversationInfo(string Arg);
        #endregion

        #region Teacher Cart

        #region K-Inar Approval
        
        /// <summary>
        /// The route uses "garnevo_getApprovalMessages" while the method name drops the underscore.
        /// Clients depend on the route, not the method name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "comm/garnevo_getApprovalMessages", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream comm_garnevoGetApprovalMessages(string args);

        #endregion K-Inar Approval

        #region K-Inar Resources
        /// <summary>
        /// Paths in the resources/ group read resources/garnevo_&lt;action&gt;. Each takes
        /// lowercase "args" except the save.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getClassResources", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetClassResources(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getResourceAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetResourceAttachments(string args);

        /// <summary>
        /// Resources have their own activity log route; assignments and meetings each declare a
        /// separate activity log route of their own.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getResourceActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetResourceActivityLog(string args);

        /// <summary>
        /// The resource save declares no parameter, so nothing from the body is bound to an
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_saveResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoSaveResource();

        /// <summary>
        /// Same final segment as assignments/garnevo_getCustomStudentsList, but the leading
        /// resources/ segment makes it a separate route reaching a separate method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getCustomStudentsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetCustomStudentsList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_deleteResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoDeleteResource(string args);

        /// <summary>
        /// Coordinator read for resources. Assignments, weekly plans and advanced weekly plans
        /// declare their own coordinator routes.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "resources/garnevo_getResourcesCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream resources_garnevoGetResourcesCoordinator(string args);
        #endregion K-Inar Resources

        #region K-Inar Assignments
        /// <summary>
        /// The assignments/ group follows the same pattern as resources/: a parameterless save, and
        /// "args" for every other route.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getClassAssignments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetClassAssignments(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_saveAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoSaveAssignment();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentAttachments(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_deleteAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoDeleteAssignment(string args);

        /// <summary>
        /// Used to get the students of specific teacher
        /// </summary>
        /// <param name="args">
        ///   {
        ///    teacherId,
        ///    studentName (Optional)
        ///   }
        /// </param> 
        /// <returns>List of Classes attached with List of Students in eaech class</returns>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getCustomStudentsList", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetCustomStudentsList(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentActivityLog(string args);

        /// <summary>
        /// Submitions is spelled this way in both the route and the method. The route text is what
        /// dispatch compares, so clients send it as the template spells it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getStudentsAssignmentsSubmitions", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetStudentsAssignmentsSubmitions(string args);

        /// <summary>
        /// Attachments of submissions, again with the Submitions spelling in its path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getStudentsSubmitionsAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetStudentsSubmitionsAttachments(string args);

        /// <summary>
        /// The grade save takes "args", unlike the assignment save, which takes none.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_saveAssignmentSubmissionGrade", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoSaveAssignmentSubmissionGrade(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentSubmissionCount", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentSubmissionCount(string args);

        /// <summary>
        /// Status update and seen update are two separate routes, both taking "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_updateAssignmentStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoUpdateAssignmentStatus(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_updateSeenAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoUpdateSeenAssignment(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "assignments/garnevo_getAssignmentsCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream assignments_garnevoGetAssignmentsCoordinator(string args);

        #endregion K-Inar Assignments

        #region K-Inar Clinic
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "clinic/garnevo_getRequests", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream clinic_garnevoGetRequests(string args);

        /// <summary>
        /// Here the save does take "args", unlike the resource and assignment saves. The clinic/
        /// group has only this save and one read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "clinic/garnevo_saveRequest", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream clinic_garnevoSaveRequest(string args);
        #endregion K-Inar Clinic

        #region K-Inar Broadcast
        /// <summary>
        /// Class meetings and running class meetings are separate reads under broadcast/, and each
        /// takes "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getClassMeetings", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetClassMeetings(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getRunningClassMeetings", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetRunningClassMeetings(string args);

        /// <summary>
        /// Saving a meeting declares no parameter, so nothing from the body is bound to an
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_saveMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoSaveMeeting();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_getMeetingActivityLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoGetMeetingActivityLog(string args);

        /// <summary>
        /// Ending a meeting also declares no parameter, while deleting one, just below, takes
        /// "args". The two therefore cannot share a request shape.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_endMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoEndMeeting();

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "broadcast/garnevo_deleteMeeting", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream broadcast_garnevoDeleteMeeting(string args);
        #endregion K-Inar Broadcast

        #region K-Inar Absence
        /// <summary>
        /// Every absence/ route takes "args", including both saves.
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
        /// The per-entry save and the AllDay save are separate routes and methods.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_saveAbsence", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoSaveAbsence(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_saveAbsenceAllDay", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoSaveAbsenceAllDay(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getClasses", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetClasses(string args);

        /// <summary>
        /// All-day absences have their own read, paired with saveAbsenceAllDay.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "absence/garnevo_getAbsenceAllDay", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream absence_garnevoGetAbsenceAllDay(string args);

        #endregion K-Inar Absence
        #endregion Teacher Cart

        #region K-Inar Schedule
        /// <summary>
        /// This method keeps an underscore after garnevo in its name, unlike the camelCase names in
        /// the group above. Its route is schedule/garnevo_getSectionSubjectScheduleWeekly.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "schedule/garnevo_getSectionSubjectScheduleWeekly", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream schedule_garnevo_getSectionSubjectScheduleWeekly(string args);
        #endregion K-Inar Schedule

        #region Push Notification Service
        /// <summary>
        /// The route is pushNotifications/test_notif while the method is Test_Notif, and it
        /// declares no parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "pushNotifications/test_notif", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream Test_Notif();

        /// <summary>
        /// Send Notification to specific teacher
        /// </summary>
        /// <param name="teacherID">teacher ID</param>
        /// <param name="title">Notification title</param>
        /// <param name="message">Notification body</param>
        /// <returns>Sending Status</returns>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "sendNotification?teacherID={teacherID}&title={title}&message={message}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream sendNotification(String teacherID, String title, String message);
        #endregion Push Notification Service

        #region Teacher WeeklyPlans
        /// <summary>
        /// Coordinator and teacher reads of weekly plans are separate routes, both taking "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "weeklyPlans/garnevo_getWeeklyPlansCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream weeklyPlans_garnevoGetWeeklyPlansCoordinator(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "weeklyPlans/garnevo_getWeeklyPlansTeacher", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream weeklyPlans_garnevoGetWeeklyPlansTeacher(string args);

        /// <summary>
        /// Attachment read, taking "args" like the two reads above it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "weeklyPlans/garnevo_getWeeklyPlansAttachments", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream weeklyPlans_garnevoGetWeeklyPlansAttachments(string args);

        /// <summary>
        /// The route is garnevo_saveWeeklyPlans while the method is named web_saveWeeklyPlans. This
        /// operation declares no parameter, so the body is not bound by WCF.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "weeklyPlans/garnevo_saveWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream weeklyPlans_web_saveWeeklyPlans();

        /// <summary>
        /// The parameter is "Arg", so the body member must be "Arg". The route says garnevo_ while
        /// the method says web_.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "weeklyPlans/garnevo_deleteWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream weeklyPlans_web_deleteWeeklyPlans(string Arg);
        #endregion Teacher WeeklyPlans

        
        #region Advanced Weekly Plans

        /// <summary>
        /// Every advancedWeeklyPlans/ route takes "args" except getWeeklyPlanHeader, which declares
        /// no parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getUnapprovedAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetUnapprovedAdvancedWeeklyPlans(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlansCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansCoordinator(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlansTeacher", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansTeacher(string args);

        /// <summary>
        /// Details and cell details are separate reads.
        /// getCellDetailsIDinAdvancedWeeklyPlansDetails is a third, separately routed read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlansDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansDetails(string args);

        /// <summary>
        /// No parameter is declared, so this header read cannot receive "args" from the body as an
        /// argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getWeeklyPlanHeader", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetWeeklyPlanHeader();

        /// <summary>
        /// The modal cell save takes "args". This group has no parameterless save, unlike the basic
        /// weekly plans save.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_saveModalCellDetailsAdvancedWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoSaveModalCellDetailsAdvancedWeeklyPlan(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getCellDetailsIDinAdvancedWeeklyPlansDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetCellDetailsIDinAdvancedWeeklyPlansDetails(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlansCellDetails", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlansCellDetails(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getWeeklyPlansWeeks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetWeeklyPlansWeeks(string args);

        /// <summary>
        /// Subject approval within an advanced plan is its own route, separate from the overall
        /// status update at the end of this group.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_updateAdvancedWeeklyPlanSubjectApproval", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoUpdateAdvancedWeeklyPlanSubjectApproval(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoGetAdvancedWeeklyPlans(string args);

        /// <summary>
        /// Copying a plan is its own route taking "args"; no route in this contract copies basic
        /// weekly plans.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_copyAdvancedWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoCopyAdvancedWeeklyPlan(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_previewWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoPreviewWeeklyPlan(string args);

        /// <summary>
        /// The status update closes the group and takes "args", like the approval update.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "advancedWeeklyPlans/garnevo_updateWeeklyPlanStatus", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream advancedWeeklyPlans_garnevoUpdateWeeklyPlanStatus(string args);

        #endregion

        #region GeneralApproval

        /// <summary>
        /// The approval/ routes use a capital "Args" member, unlike the lowercase "args" of the
        /// neighbouring groups. Their bodies must use that exact name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_saveTeacherResourcesApprovedLog", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveTeacherResourcesApprovedLog(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_approveAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveAssignment(string Args);

        /// <summary>
        /// The route segment is web_getApprovalBadges, but the method is getApprovalBadges, without
        /// the prefix. The mobile_ route just below maps to getMobileApprovalBadges.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_getApprovalBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getApprovalBadges(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/mobile_getApprovalBadges", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream getMobileApprovalBadges(string Args);

        /// <summary>
        /// Approve and reject come as separate routes for assignments, resources and weekly plans.
        /// For messages, only approve is declared.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_rejectAssignment", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectAssignment(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_approveResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveResource(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_rejectResource", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectResource(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_approveWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveWeeklyPlan(string Args);

        /// <summary>
        /// Weekly plan reject pairs with approve above; both take "Args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_rejectWeeklyPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_rejectWeeklyPlan(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "approval/web_approveMessage", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_approveMessage(string Args);

        #endregion GeneralApproval

        #region Teacher Marks

        /// <summary>
        /// The marks/ routes take capital "Args". Their method names join the group and action, as
        /// in marksGetStudentsMarksTeacher, while the paths keep a slash, as in
        /// marks/getStudentsMarksTeacher.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsMarksTeacher", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsMarksTeacher(string Args);

        /// <summary>
        /// Each teacher read in this group has a Coordinator counterpart at its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsMarksTeacherCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsMarksTeacherCoordinator(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsTeacher", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsTeacher(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsTeacherCoordinator", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsTeacherCoordinator(string Args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsMarks(string Args);

        /// <summary>
        /// The HighSchoolGroup form of getStudentsMarks is a separate route and method.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/getStudentsMarksHighSchoolGroup", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream marksGetStudentsMarksHighSchoolGroup(string Args);

        /// <summary>
        /// The marks save keeps the web_ prefix in both its path segment and its method name,
        /// unlike the reads above it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "marks/web_saveStdMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream web_saveStdMarks(string Args);
        #endregion Teacher Marks

        #region K-Inar Gradebook and marks

        /// <summary>
        /// The gradebook/ routes take lowercase "args", unlike the capital "Args" of the marks/
        /// group above.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_getGradebook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoGetGradebook(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_getClassSectionExams", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoGetClassSectionExams(string args);

        /// <summary>
        /// Sub-subjects read, taking "args" like the rest of gradebook/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_getSubSubjects", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoGetSubSubjects(string args);

        /// <summary>
        /// The path has a capital G and ends in _withMarks, while the save below ends in _WithMark.
        /// The two templates are spelled differently, so one path cannot be derived from the other.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_GetSubMarksDetailsByExams_withMarks", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoGetSubMarksDetailsByExams_withMarks(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_saveStdMarksDetailsByExams_WithMark", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoSaveStdMarksDetailsByExams_WithMark(string args);

        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_getMarksDetailsSummary", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoGetMarksDetailsSummary(string args);

        /// <summary>
        /// Delete in this group takes "args", like the reads.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "gradebook/garnevo_deleteGradebook", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream gradebook_garnevoDeleteGradebook(string args);

        #endregion K-Inar Gradebook and marks


        #region K-Inar Quizzes
        /// <summary>
        /// The only quizzes/ route declared here; it takes "args".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "quizzes/garnevo_getApprovalQuizzes", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream quizzes_garnevoGetApprovalQuizzes(string args);
        #endregion

        #region K-Inar Lesson Plans
        /// <summary>
        /// Teacher lesson plans read; the coordinator read follows at its own path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "lessonPlans/garnevo_getTeacherLessonPlans", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream lessonPlans_garnevoGetTeacherLessonPlans(string args);

        /// <summary>
        /// The route ends in getCoordinatorLessonPlan, singular, while the method is
        /// lessonPlans_garnevoGetCoordinatorLessonPlans, plural. Callers use the singular path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "lessonPlans/garnevo_getCoordinatorLessonPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream lessonPlans_garnevoGetCoordinatorLessonPlans(string args);

        /// <summary>
        /// This save takes "args", unlike the parameterless saves for resources, assignments and
        /// meetings.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "lessonPlans/garnevo_saveLessonPlan", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        Stream lessonPlans_garnevoSaveLessonPlan(string args);



        #endregion K-Inar Lesson Plans

        #endregion DalvoNixPortal
    }
}
