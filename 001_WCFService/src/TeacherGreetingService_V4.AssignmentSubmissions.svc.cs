/*
 * Serves assignment submissions, grading, assignment status, coordinator assignment lists, clinic
 * requests and class meeting broadcasts from the main SQL Server database. Every operation takes
 * the same path: Utils.parseObject turns the JSON argument string into a dictionary, a connection
 * from Utils.getConnection(CONN_MAIN) runs one stored procedure or parameterized query, and the
 * outcome goes on a Response that Utils.json turns into the returned stream. Exceptions go to
 * Utils.handleException with a code string that differs for each operation. Each finally block
 * calls Utils.disposeSQL to release the connection, command and reader. Grading can also read the
 * SystemParameters instance and start a background thread that sends notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web.UI;
using WCF.Service.jsonObj;
using System.IO;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using System.ServiceModel.Channels;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;

namespace WCF.Service
{
	public partial class TeacherGreetingService_V4 : ITeacherGreetingService_V4
	{
		/// <summary>
		/// Returns one dictionary per row of web_GetStudents_SubmitAssigments for the requested
		/// AssignmentID. Only the columns mapped below reach the client, and some are renamed:
		/// LastUploadDate is exposed as Date and Total as _total. A column the procedure adds is
		/// not returned until a line is added here.
		/// </summary>
		public Stream assignments_garnevoGetStudentsAssignmentsSubmitions(string Arg)
		{
			Response response = new Response();
			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;
			try
			{
				Dictionary<string, object> Params = Utils.parseObject(Arg);

				List<object> result = new List<object>();
				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					// AssignmentID

					cmd = new SqlCommand("web_GetStudents_SubmitAssigments", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Params, "AssignmentID", 0)));
					rs = cmd.ExecuteReader();

					while (rs.Read())
					{
						dic2 = new Dictionary<string, object>();

						dic2["StudentID"] = jsonObj.jsonObj.getInt(rs, "StudentID", 0);
						dic2["StudentCode"] = jsonObj.jsonObj.getString(rs, "StudentCode", "");
						dic2["StudentName"] = jsonObj.jsonObj.getString(rs, "StudentName", "");
						dic2["StudentEName"] = jsonObj.jsonObj.getString(rs, "StudentEName", "");
						dic2["StudentEFamily"] = jsonObj.jsonObj.getString(rs, "StudentEFamily", "");
						dic2["StdPicture"] = jsonObj.jsonObj.getString(rs, "StdPicture", "");
						// Date is read as a string, so it keeps whatever text form the reader
						// gives; it does not get the fixed date format that the generic
						// row-copying methods below apply.
						dic2["Date"] = jsonObj.jsonObj.getString(rs, "LastUploadDate", "");
						dic2["Grade"] = jsonObj.jsonObj.getFloat(rs, "Grade", 0);
						dic2["_total"] = jsonObj.jsonObj.getInt(rs, "Total", 0);
						dic2["NoOfAttachments"] = jsonObj.jsonObj.getInt(rs, "NoOfAttachments", 0);
						dic2["IsCheckedFromTeacher"] = jsonObj.jsonObj.getBool(rs, "IsCheckedFromTeacher", false);
						dic2["NotSeen"] = jsonObj.jsonObj.getInt(rs, "NotSeen", 0);

						result.Add(dic2);

					}
					rs.Close();
					response.Result = result;

				}

			}
			catch (Exception ex)
			{
				// The code string marks which operation failed; each operation in this class
				// passes a different one.
				Utils.handleException(ex, "3-asmnt-001008", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}

		/// <summary>
		/// Returns every column of the web_vwStudents_Assigments rows for one student and one
		/// assignment that are not deleted and carry an attachment or a link, oldest Date first.
		/// The keys follow the view's column names because the columns are copied in a loop rather
		/// than mapped one by one.
		/// </summary>
		public Stream assignments_garnevoGetStudentsSubmitionsAttachments(string Args)
		{
			Response response = new Response();
			List<object> result = new List<object>();

			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;

			try
			{
				Dictionary<string, object> Params = Utils.parseObject(Args);

				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();

					// ISNULL(x,'') <> '' rejects both NULL and empty text, so a row qualifies when
					// either Attachment or LINK holds some text.
					String SQLSELECT = @"SELECT DISTINCT *  FROM web_vwStudents_Assigments
	                                    WHERE AssignmentID = @AssignmentID AND StudentID = @StudentID AND IsDeleted = 0 AND (ISNULL(Attachment,'') <> '' OR ISNULL(LINK,'') <> '')
                                    ORDER BY Date ASC";

					cmd = new SqlCommand(SQLSELECT, conn);
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Params, "AssignmentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Params, "StudentID", 0)));
					rs = cmd.ExecuteReader();

					if (rs.HasRows)
					{
						while (rs.Read())
						{
							dic2 = new Dictionary<string, object>();
							// Copies each column under its own name. The comparison with
							// DateTime.Now.GetType() is a type test for DateTime, and those values
							// become day/month/year strings on a 24-hour clock. Every other value,
							// DBNull included, is stored exactly as read.
							for (int i = 0; i < rs.FieldCount; i++)
							{
								object val = rs.GetValue(i);
								if (val.GetType().Equals(DateTime.Now.GetType()))
								{
									val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
								}
								dic2[rs.GetName(i)] = val;
							}
							result.Add(dic2);
						}
					}
					else
					{
						response.Result = "-404";
					}
					rs.Close();
					conn.Close();
					response.Result = result;


				}


			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-asmnt-001009", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}

		/// <summary>
		/// Saves grades for one student's submission through web_SaveStudent_AssignmentsGrade and
		/// passes the client's strParams text through unchanged. If the request marks the work
		/// corrected and notifications are enabled, it also starts the student and parent
		/// notifications.
		/// </summary>
		public Stream assignments_garnevoSaveAssignmentSubmissionGrade(string Arg)
		{

			SqlConnection conn = null;
			SqlCommand cmd = null;
			SqlDataReader rs = null;

			SqlConnection connNotification = null;
			SqlCommand cmdNotifications = null;
			SqlDataReader readerNotifications = null;

			Response response = new Response();

			try
			{
				Dictionary<String, Object> Args = Utils.parseObject(Arg);


				using (conn = Utils.getConnection(CONN_MAIN))
				{
					cmd = new SqlCommand("web_SaveStudent_AssignmentsGrade", conn);
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Args, "StudentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Args, "AssignmentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@strParams", jsonObj.jsonObj.getString(Args, "strParams", "")));

					// CurrentUser comes from the server side through Utils.getCurrentUser, not
					// from the request, and CurrentComputer is sent empty.
					cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
					cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
					conn.Open();

					// The first column of the first row is parsed as an int. If no row comes back,
					// or the value is DBNull or not numeric, an exception is thrown and it ends in
					// handleException with this method's code.
					int ret = int.Parse(cmd.ExecuteScalar().ToString());

					// Any value below 1 counts as failure and is copied to ErrorNumber. For
					// example, a return of -2 gives Error true, ErrorNumber -2 and the fixed
					// message. A return of 5 becomes the Result.
					if (ret < 1)
					{
						response.Error = true;
						response.ErrorNumber = ret;
						response.Result = "Could not save assignments grades ";
						conn.Close();
					}
					else
					{
						response.Result = ret;

						// Notifications go out only when the request's Corrected flag and the
						// EnableAssignmentNotifications system parameter are both true. Otherwise
						// the saved result is returned with no further work.
						if (jsonObj.jsonObj.getBool(Args, "Corrected", false))
						{
							Dictionary<string, object> dicSystemParameters = SystemParameters.GetInstance().GetSystemParameters();

							if (jsonObj.jsonObj.getBool(dicSystemParameters, "EnableAssignmentNotifications", false))
							{
								try
								{
									// The notifications run on a new thread, so the response does
									// not wait for them. The lambda reads its IDs from the same
									// request dictionary. Any exception inside it is caught and
									// discarded, so the success result already set on the response
									// stays as it is.
									Thread newThread = new Thread(() =>
									{
										try
										{
											#region Send Notifications


											// Notification : Case 4) Student get notification "Your assignment is corrected."
											SendHostBAssignmentNotification(conn, jsonObj.jsonObj.getInt(Args, "UserID", 0), jsonObj.jsonObj.getInt(Args, "SchoolID", 0),
												jsonObj.jsonObj.getInt(Args, "ClassID", 0), jsonObj.jsonObj.getInt(Args, "SectionID", 0),
												jsonObj.jsonObj.getInt(Args, "SubjectID", 0), jsonObj.jsonObj.getInt(Args, "AssignmentID", 0),
												 jsonObj.jsonObj.getInt(Args, "SemesterType", 0), jsonObj.jsonObj.getInt(Args, "StudentID", 0));

											// Notification : Case 5) Parent get notification "Your child assignment is corrected."
											SendAssignmentNotification(conn, jsonObj.jsonObj.getInt(Args, "UserID", 0), jsonObj.jsonObj.getInt(Args, "SchoolID", 0),
												jsonObj.jsonObj.getInt(Args, "ClassID", 0), jsonObj.jsonObj.getInt(Args, "SectionID", 0),
												jsonObj.jsonObj.getInt(Args, "SubjectID", 0), jsonObj.jsonObj.getInt(Args, "AssignmentID", 0),
												 jsonObj.jsonObj.getInt(Args, "SemesterType", 0), jsonObj.jsonObj.getInt(Args, "StudentID", 0));

											#endregion
										}
										catch (Exception)
										{
										}
									});
									newThread.Start();
								}
								catch (Exception)
								{
								}

								conn.Close();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-asmnt-001010", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}


		/// <summary>
		/// Counts the distinct students who have a StudentAssignments row for the assignment with
		/// IsDone 0 or NULL. A student with several such rows counts once: rows for students 5, 5
		/// and 7 give 2. COUNT always returns one row, so ExecuteScalar has a value to parse.
		/// </summary>
		public Stream assignments_garnevoGetAssignmentSubmissionCount(string Args)
		{
			Response response = new Response();
			List<object> result = new List<object>();

			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;

			try
			{
				Dictionary<string, object> Params = Utils.parseObject(Args);
				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();

					String SQLSELECT = "SELECT COUNT (DISTINCT StudentID) FROM dbo.StudentAssignments WHERE AssignmentID = @AssignmentID AND ISNULL(IsDone, 0) = 0";

					cmd = new SqlCommand(SQLSELECT, conn);
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Params, "AssignmentID", 0)));
					int Count = int.Parse(cmd.ExecuteScalar().ToString());
					conn.Close();
					response.Result = Count;
				}

			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-asmnt-001011", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, null);
			}
			return Utils.json(response);
		}
		/// <summary>
		/// Updates Status, Cancelled or both on one Assignments row. Only the columns whose keys
		/// appear in the request are set, so a request that sends just Status leaves Cancelled as
		/// stored.
		/// </summary>
		public Stream assignments_garnevoUpdateAssignmentStatus(string Args)
		{
			Response response = new Response();
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;
			string LogJson = "";

			try
			{

				Dictionary<String, Object> __Args = Utils.parseObject(Args);

				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					cmd = new SqlCommand();

					List<string> cols = new List<string>();

					// The column names are fixed text and only their values are parameters. With
					// both keys present, the statement becomes UPDATE Assignments SET Status =
					// @Status,Cancelled = @Cancelled WHERE ID = @AssignmentID. With neither key,
					// the SET list is empty, the SQL is invalid, and the exception is reported
					// through handleException.
					if (__Args.ContainsKey("Status"))
					{
						LogJson = "ID = " + jsonObj.jsonObj.getInt(__Args, "AssignmentID", 0) + ",Status=" + jsonObj.jsonObj.getInt(__Args, "Status", 0);
						cols.Add("Status = @Status");
						cmd.Parameters.Add(new SqlParameter("@Status", jsonObj.jsonObj.getInt(__Args, "Status", 0)));
					}
					if (__Args.ContainsKey("Cancelled"))
					{
						LogJson = "ID = " + jsonObj.jsonObj.getInt(__Args, "AssignmentID", 0) + ", Cancelled = " + jsonObj.jsonObj.getInt(__Args, "Cancelled", 0);
						cols.Add("Cancelled = @Cancelled");
						cmd.Parameters.Add(new SqlParameter("@Cancelled", jsonObj.jsonObj.getInt(__Args, "Cancelled", 0)));
					}

					string query = "UPDATE Assignments SET " + string.Join(",", cols) + " WHERE ID = @AssignmentID";
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(__Args, "AssignmentID", 0)));
					cmd.Connection = conn;
					cmd.CommandText = query;
					int ret = cmd.ExecuteNonQuery();

					// ExecuteNonQuery returns the rows changed, so 0 means nothing was updated,
					// for example when the ID is unknown. That case is reported as an error with
					// ErrorNumber 0.
					if (ret < 1)
					{
						response.Error = true;
						response.ErrorNumber = ret;
						response.Result = "Could not update status";
					}
					else
					{
						response.Result = true;
					}

					conn.Close();
				}
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-asmnt-001012", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}

		/// <summary>
		/// Marks an assignment as seen for a student through web_updateSeenAssignment. The
		/// CommandTimeout of 60 seconds gives the procedure twice the ADO.NET default of 30.
		/// </summary>
		public Stream assignments_garnevoUpdateSeenAssignment(string Args)
		{
			SqlConnection conn = null;
			SqlDataReader rs = null;
			SqlCommand cmd = null;
			Response response = new Response();
			try
			{
				Dictionary<string, Object> Arg = Utils.parseObject(Args);
				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();

					cmd = new SqlCommand("web_updateSeenAssignment", conn);
					cmd.CommandTimeout = 60;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Arg, "StudentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Arg, "AssignmentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
					cmd.Parameters.Add(new SqlParameter("@CurrentComputer", ""));
					int ret = int.Parse(cmd.ExecuteScalar().ToString());
					conn.Close();
					// A value below 1 is flagged as an error. Unlike grading, the numeric value
					// itself is still returned as Result, next to Error and ErrorNumber.
					if (ret < 1)
					{
						response.Error = true;
						response.ErrorNumber = ret;
						response.Result = ret;
					}
					else
					{
						response.Result = ret;
					}

				}

			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-asmnt-001013", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}
		/// <summary>
		/// Lists unapproved assignments from web_vwAssignments_Coordinator for the given user,
		/// rights value and semester, highest ID first. Rights defaults to the text "1", and UserID
		/// is passed as a string.
		/// </summary>
		public Stream assignments_garnevoGetAssignmentsCoordinator(string args)
		{

			Response response = new Response();
			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;

			try
			{

				Dictionary<string, object> Params = Utils.parseObject(args);
				List<object> result = new List<object>();

				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();

					// (@AssignmentID = 0 OR ID = @AssignmentID) makes the ID filter optional. A
					// value of 0 keeps every assignment that passes the other filters, and any
					// other value narrows the list to that single ID.
					cmd = new SqlCommand(@"SELECT DISTINCT * 
                                           FROM web_vwAssignments_Coordinator
                                           WHERE UserID = @UserID 
                                           AND Rights = @Rights 
                                           AND SemesterID = @SemesterID 
                                           AND Approved = 0
                                           AND (@AssignmentID = 0 OR ID = @AssignmentID) 
                                           ORDER BY ID DESC", conn);

					cmd.Parameters.Add(new SqlParameter("@UserID", jsonObj.jsonObj.getString(Params, "UserID", "")));
					cmd.Parameters.Add(new SqlParameter("@Rights", jsonObj.jsonObj.getString(Params, "Rights", "1")));
					cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(Params, "SemesterID", 0)));
					cmd.Parameters.Add(new SqlParameter("@AssignmentID", jsonObj.jsonObj.getInt(Params, "@AssignmentID", 0)));

					rs = cmd.ExecuteReader();

					if (rs.HasRows)
					{
						while (rs.Read())
						{
							dic2 = new Dictionary<string, object>();
							for (int i = 0; i < rs.FieldCount; i++)
							{
								object val = rs.GetValue(i);
								if (val.GetType().Equals(DateTime.Now.GetType()))
								{
									val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
								}
								dic2[rs.GetName(i)] = val;
							}
							result.Add(dic2);
						}
					}
					else
					{
						response.Result = "-404";
					}
					rs.Close();
					conn.Close();

					response.Result = result;
				}
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "4-asmnt-001002", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}
		/// <summary>
		/// Returns clinic visit rows from garnevo_clc_vwVisits, highest ID first. The UserID filter
		/// always uses the server-side current user, not a request value. A RequestID of 0 returns
		/// all of that user's visits, and any other value returns only the visit with that ID.
		/// </summary>
		public Stream clinic_garnevoGetRequests(string args)
		{
			Response response = new Response();
			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;

			try
			{
				int CurrentGarnevoUserType = Utils.getCurrentGarnevoUserType();
				Dictionary<string, object> Params = Utils.parseObject(args);
				List<object> result = new List<object>();
				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					cmd = new SqlCommand();

					string query = "";
					query = @"SELECT * FROM garnevo_clc_vwVisits WHERE UserID = @UserID AND (ID = @ID OR @ID = 0) ORDER BY ID DESC";
					cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
					cmd.Parameters.Add(new SqlParameter("@ID", jsonObj.jsonObj.getInt(Params, "RequestID", 0)));

					cmd.CommandText = query;
					cmd.Connection = conn;

					rs = cmd.ExecuteReader();

					if (rs.HasRows)
					{
						while (rs.Read())
						{
							dic2 = new Dictionary<string, object>();
							for (int i = 0; i < rs.FieldCount; i++)
							{
								object val = rs.GetValue(i);
								if (val.GetType().Equals(DateTime.Now.GetType()))
								{
									val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
								}
								dic2[rs.GetName(i)] = val;
							}
							result.Add(dic2);
						}
					}
					else
					{
						response.Result = "-404";
					}
					rs.Close();
					conn.Close();

					response.Result = result;
				}

			}
			catch (ApplicationException ex)
			{
				Utils.handleException(ex, response);
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "1-clc-001001", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}

			return Utils.json(response);
		}

		/// <summary>
		/// Saves a clinic request for the given student through garnevo_clcSaveRequest and records
		/// it under the current user. The procedure's scalar return becomes the Result.
		/// </summary>
		public Stream clinic_garnevoSaveRequest(string args)
		{
			Response response = new Response();
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;

			try
			{
				int CurrentGarnevoUserType = Utils.getCurrentGarnevoUserType();

				Dictionary<string, object> Params = Utils.parseObject(args);

				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					cmd = new SqlCommand();

					string query = "";
					query = "garnevo_clcSaveRequest";
					cmd.CommandText = query;
					cmd.Connection = conn;
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new SqlParameter("@StudentID", jsonObj.jsonObj.getInt(Params, "StudentID", 0)));
					cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));
					int ret = int.Parse(cmd.ExecuteScalar().ToString());

					conn.Close();
					// Only negative values count as failure here, so a return of 0 is passed back
					// as a success. The grade and seen-status methods above also reject 0.
					if (ret < 0)
					{
						response.Error = true;
						response.ErrorNumber = ret;
						response.Result = "Could not save request";
					}
					else
					{
						response.Result = ret;
					}
				}

			}
			catch (ApplicationException ex)
			{
				Utils.handleException(ex, response);
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "1-clc-001002", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}
			return Utils.json(response);
		}
		/// <summary>
		/// Lists class meeting broadcasts, newest PostDate first, with the higher ID first when two
		/// share a PostDate. A row matches when its ID equals MeetingID, or when it is not deleted
		/// and matches the subject, class, section, school and semester. In both cases the row's
		/// UserID must be the current user.
		/// </summary>
		public Stream broadcast_garnevoGetClassMeetings(string args)
		{

			Response response = new Response();
			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;

			try
			{
				int CurrentGarnevoUserType = Utils.getCurrentGarnevoUserType();
				Dictionary<string, object> Params = Utils.parseObject(args);
				List<object> result = new List<object>();
				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					cmd = new SqlCommand();

					string query = "";
					// User type 1 reads the coordinator view, which has no teacher condition.
					// Every other type reads garnevo_vwMeetingsBroadcast and must also match
					// TeacherID, so @TeacherID is added only in this second branch.
					if (CurrentGarnevoUserType.Equals(1))
					{
						query = @"SELECT * FROM garnevo_vwMeetingsBroadcast_Coordinator WHERE (ID = @MeetingID OR (SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND ISNULL(IsDeleted, 0) = 0)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
					}
					else
					{
						query = @"SELECT * FROM garnevo_vwMeetingsBroadcast WHERE (ID = @MeetingID OR (TeacherID = @TeacherID AND SubjectID = @SubjectID AND ClassID = @ClassID AND SectionID = @SectionID AND SchoolID = @SchoolID AND SemesterID = @SemesterID AND ISNULL(IsDeleted, 0) = 0)) AND UserID = @UserID ORDER BY PostDate DESC, ID DESC";
						cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Params, "TeacherID", 0)));
					}
					cmd.CommandText = query;
					cmd.Connection = conn;
					cmd.Parameters.Add(new SqlParameter("@UserID", Utils.getCurrentUser()));
					cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(Params, "SemesterID", 0)));
					cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(Params, "SchoolID", 0)));
					cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(Params, "ClassID", 0)));
					cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(Params, "SectionID", 0)));
					cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(Params, "SubjectID", 0)));
					cmd.Parameters.Add(new SqlParameter("@MeetingID", jsonObj.jsonObj.getInt(Params, "MeetingID", 0)));
					rs = cmd.ExecuteReader();

					if (rs.HasRows)
					{
						while (rs.Read())
						{
							dic2 = new Dictionary<string, object>();
							for (int i = 0; i < rs.FieldCount; i++)
							{
								object val = rs.GetValue(i);
								if (val.GetType().Equals(DateTime.Now.GetType()))
								{
									val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
								}
								dic2[rs.GetName(i)] = val;
							}
							result.Add(dic2);
						}
					}
					else
					{
						response.Result = "-404";
					}
					rs.Close();
					conn.Close();

					response.Result = result;
				}

			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-brd-001001", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}

			return Utils.json(response);
		}


		/// <summary>
		/// Returns only the Name column of the meetings the teacher has running in the semester.
		/// The ISNULL checks treat NULL as 0, so rows with IsDeleted or ScheduleToAssignInTheFuture
		/// left NULL are still included. Each result entry is a dictionary with a single Name key.
		/// </summary>
		public Stream broadcast_garnevoGetRunningClassMeetings(string args)
		{
			Response response = new Response();
			Dictionary<string, object> dic2 = null;
			SqlCommand cmd = null;
			SqlConnection conn = null;
			SqlDataReader rs = null;
			try
			{
				Dictionary<string, object> Params = Utils.parseObject(args);
				List<object> result = new List<object>();

				using (conn = Utils.getConnection(CONN_MAIN))
				{
					conn.Open();
					cmd = new SqlCommand();

					string query = @"SELECT Name FROM MeetingsBroadcast WHERE TeacherID = @TeacherID AND IsRunning = 1 AND SemesterID = @SemesterID AND ISNULL(IsDeleted,0) = 0 AND ISNULL(ScheduleToAssignInTheFuture,0) = 0";
					cmd.CommandText = query;
					cmd.Connection = conn;
					cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(Params, "TeacherID", 0)));
					cmd.Parameters.Add(new SqlParameter("@SemesterID", jsonObj.jsonObj.getInt(Params, "SemesterID", 0)));

					rs = cmd.ExecuteReader();

					if (rs.HasRows)
					{
						while (rs.Read())
						{
							dic2 = new Dictionary<string, object>();
							for (int i = 0; i < rs.FieldCount; i++)
							{
								object val = rs.GetValue(i);
								if (val.GetType().Equals(DateTime.Now.GetType()))
								{
									val = string.Format("{0:dd/MM/yyyy HH:mm:ss}", val);
								}
								dic2[rs.GetName(i)] = val;
							}
							result.Add(dic2);
						}
					}
					else
					{
						response.Result = "-404";
					}
					rs.Close();
					conn.Close();
					response.Result = result;
				}
			}
			catch (Exception ex)
			{
				Utils.handleException(ex, "3-brd-001002", response);
			}
			finally
			{
				Utils.disposeSQL(conn, cmd, rs);
			}


			return Utils.json(response);
		}

	}
}
