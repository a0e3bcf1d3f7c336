/*
 * Builds nested page and page-content listings for a school class, section and subject, limited by
 * the current user's rows in Teacher_Rights, and returns them as a JSON stream. Each public method
 * parses Args, runs one joined query that yields one row per page and content pair, shapes the
 * rows into dictionaries, and hands a Response to Utils.json. Any exception is passed to
 * Utils.handleException along with the same error code string in each method. The two recursive
 * helpers turn a flat row list into a ParentID tree. The other two methods build a two-level tree
 * in a single reader pass, using lookup maps keyed by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization .Json;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Web.Script.Serialization;
using WCF.Service.jsonObj;
using System.Xml.Serialization;
using System.Data.Common;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        #region WEB
        #region pages
        #region getPages
        /// <summary>
        /// Returns one dictionary per distinct page. Each carries every selected column of its
        /// first row, with a PageContent list in place of the content text column. Pages are not
        /// nested under their parents here.
        /// </summary>
        public Stream web_getPages(string Args)
        {
            Response r = new Response();
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;

            Dictionary<string, object> e, c;
            int i;
            try
            {
                // Missing keys in Args are read with a default of 0, so an absent filter sends 0
                // to the query.
                e = Utils.parseObject(Args);


                // The using block disposes the connection even when the query throws. The explicit
                // Close calls below only cover the normal path.
                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // The LEFT JOIN keeps pages that have no content; ISNULL then turns the
                    // missing content columns into 0 or ''. Putting the Deleted test in the ON
                    // clause means a page whose content is all deleted still comes back, with
                    // empty content columns, instead of being dropped. The INNER JOIN on
                    // Teacher_Rights limits rows to pages the current user holds rights for. The
                    // ORDER BY groups each page's content rows together, sorted by column and then
                    // by order.
                    cmd = new SqlCommand(@"SELECT p.*, ISNULL(pc.ID, 0) PageContentID, ISNULL(pc.PageID, 0) PageContentPageID, ISNULL(pc.Title, '') PageContentTitle, ISNULL(pc.Description, '') PageContentDescription, ISNULL(pc.PageContent, '') PageContent, ISNULL(pc._colSpan, 0) _colSpan, ISNULL(pc._rowSpan, 0) _rowSpan, ISNULL(pc._order, 0) _order, ISNULL(pc.IsActive, 0) PageContentIsActive, ISNULL(pc.ColNo, 0) ColNo
                                        FROM Pages p LEFT OUTER JOIN PageContent pc
                                        ON p.ID = pc.PageID AND p.SchoolID = pc.SchoolID AND ISNULL(pc.Deleted, 0) = 0
                                        INNER JOIN Teacher_Rights tr ON p.SchoolID = tr.SchoolID AND p.ClassID = tr.ClassID AND p.SectionID = tr.MainSectionID AND p.SubjectID = tr.SubjectMID
                                        WHERE p.SchoolID = @SchoolID AND tr.UserID = @CurrentUser AND p.ClassID = @ClassID AND p.SectionID = @SectionID AND p.SubjectID = @SubjectID AND p.Deleted = 0
                                        ORDER BY p.ParentID, p.[Order], p.ID, pc.PageID, pc.ColNo, pc._order", con);
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(e, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(e, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(e, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(e, "SubjectID", 0)));
                    // The user comes from Utils.getCurrentUser, not from Args, so callers cannot
                    // ask for another user's pages.
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    con.Open();
                    dr = cmd.ExecuteReader();
                    // Each row is copied into a dictionary keyed by column name. Null values from
                    // p.* arrive as DBNull.Value, because GetValue is used directly.
                    while (dr.Read())
                    {
                        c = new Dictionary<string, object>();
                        for (i = 0; i < dr.FieldCount; i++)
                        {
                            c[dr.GetName(i)] = dr.GetValue(i);
                        }
                        data.Add(c);
                    }
                    dr.Close();
                    con.Close();
                }



                // The rows are now grouped by page ID. A page with content rows 10 and 11 yields
                // two rows with ID 5; only the first is kept.
                List<Dictionary<string, object>> pagesList = new List<Dictionary<string, object>>();
                data.ForEach(parent =>
                {
                    // Linear search over pages already added, so the grouping is quadratic in the
                    // row count. It relies on ID being unique per page within the result.
                    if (pagesList.FindAll(a => jsonObj.jsonObj.getInt(a, "ID", 0) == jsonObj.jsonObj.getInt(parent, "ID", 0)).Count == 0)
                    {
                        // The right side runs before the assignment, so the kept row's own
                        // PageContent text column is still readable when it is converted as a
                        // child. For page 5, the two rows with PageContentPageID 5 become two
                        // child dictionaries. A page without content has PageContentPageID 0 from
                        // ISNULL, matches no page ID, and gets an empty list.
                        parent["PageContent"] = data.Where(row => jsonObj.jsonObj.getInt(row, "PageContentPageID", 0).Equals(jsonObj.jsonObj.getInt(parent, "ID", 0))).ToList().ConvertAll(child =>
                        {
                            // Content columns are renamed here, for example _colSpan becomes
                            // colSpan. The uid is a new Guid on every call, so it differs between
                            // requests for the same content.
                            return new Dictionary<string, object>
                            {
                                { "ID", jsonObj.jsonObj.getInt(child, "PageContentID", 0) },
                                { "SchoolID", jsonObj.jsonObj.getInt(child, "SchoolID", 0) },
                                { "Title", jsonObj.jsonObj.getString(child, "PageContentTitle", "") },
                                { "Description", jsonObj.jsonObj.getString(child, "PageContentDescription", "") },
                                { "PageContent", jsonObj.jsonObj.getString(child, "PageContent", "") },
                                { "IsActive", jsonObj.jsonObj.getBool(child, "PageContentIsActive", false) },
                                { "colSpan", jsonObj.jsonObj.getInt(child, "_colSpan", 0) },
                                { "rowSpan", jsonObj.jsonObj.getInt(child, "_rowSpan", 0) },
                                { "order", jsonObj.jsonObj.getInt(child, "_order", 0) },
                                { "uid", Guid.NewGuid()},
                                { "ColNo", jsonObj.jsonObj.getInt(child, "ColNo", 0) }
                            };
                        });
                        // The kept row dictionary itself is added, so the flat content columns of
                        // its first row (PageContentTitle and the rest) remain in the output next
                        // to the list.
                        pagesList.Add(parent);
                    }
                });

                r.Result = pagesList;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-pg-002001", r);
            }

            // Runs on both success and failure, so the caller always receives a serialized
            // Response.
            return Utils.json(r);
        }

        /// <summary>
        /// Recursively collects the pages whose ParentID equals this page's ID. It attaches their
        /// sub-pages under _PageSections and their content under _PageContent. It mutates the row
        /// dictionaries in place.
        /// </summary>
        private List<Dictionary<string, object>> getPageChildren(Dictionary<string, object> page, List<Dictionary<string, object>> data)
        {
            List<Dictionary<string, object>> pageChildren = new List<Dictionary<string, object>>();

            // Rows for a page repeat once per content row, so this list can hold the same page
            // several times.
            List<Dictionary<string, object>> pc = data.Where(a => jsonObj.jsonObj.getInt(a, "ParentID", 0).Equals(jsonObj.jsonObj.getInt(page, "ID", 0))).ToList();
            pc.ForEach(c =>
            {
                // Keeps only the first row per page ID, so each child appears once.
                if (pageChildren.FindAll(a => jsonObj.jsonObj.getInt(a, "ID", 0).Equals(jsonObj.jsonObj.getInt(c, "ID", 0))).Count == 0)
                {
                    // Recurses depth first. A ParentID cycle in the data would recurse without
                    // end, because nothing tracks which pages have been visited.
                    c["_PageSections"] = getPageChildren(c, data);
                    c["_PageContent"] = getPageContent(c, data);
                    pageChildren.Add(c);
                }
            });

            return pageChildren;
        }

        /// <summary>
        /// Gives the same content projection as the inline conversion in web_getPages. It takes
        /// every row whose PageContentPageID matches the page's ID, and a fresh uid is made per
        /// call.
        /// </summary>
        private List<Dictionary<string, object>> getPageContent(Dictionary<string, object> page, List<Dictionary<string, object>> data)
        {
            List<Dictionary<string, object>> pageContent = data.Where(a => jsonObj.jsonObj.getInt(a, "PageContentPageID", 0).Equals(jsonObj.jsonObj.getInt(page, "ID", 0))).ToList();

            return pageContent.ConvertAll(child =>
            {
                return new Dictionary<string, object>
                {
                    { "ID", jsonObj.jsonObj.getInt(child, "PageContentID", 0) },
                    { "SchoolID", jsonObj.jsonObj.getInt(child, "SchoolID", 0) },
                    { "Title", jsonObj.jsonObj.getString(child, "PageContentTitle", "") },
                    { "Description", jsonObj.jsonObj.getString(child, "PageContentDescription", "") },
                    { "PageContent", jsonObj.jsonObj.getString(child, "PageContent", "") },
                    { "IsActive", jsonObj.jsonObj.getBool(child, "PageContentIsActive", false) },
                    { "colSpan", jsonObj.jsonObj.getInt(child, "_colSpan", 0) },
                    { "rowSpan", jsonObj.jsonObj.getInt(child, "_rowSpan", 0) },
                    { "order", jsonObj.jsonObj.getInt(child, "_order", 0) },
                    { "uid", Guid.NewGuid() },
                    { "ColNo", jsonObj.jsonObj.getInt(child, "ColNo", 0) }
                };
            });
        }
        #endregion
        #region WORKING
        /// <summary>
        /// Builds top-level pages and their direct sections in one reader pass. It depends on the
        /// ORDER BY returning ParentID 0 rows before child rows.
        /// </summary>
        public Stream web_getPages_WORKING(string Args)
        {
            Response r = new Response();
            Dictionary<string, object> pages = new Dictionary<string, object>();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            // _p is the page dictionary for the current row and _pc its content entry. _ps is the
            // returned list of top-level pages.
            Dictionary<string, object> _p, _pc;
            List<object> _ps = new List<object>();
            // pageSections maps a section's ID to its page dictionary. pagesContent maps a page ID
            // to the content list shared by all rows of that page.
            Dictionary<string, object> pageSections = new Dictionary<string, object>();
            Dictionary<string, object> pagesContent = new Dictionary<string, object>();
            try
            {
                Dictionary<string, object> e = Utils.parseObject(Args);


                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // Same query as web_getPages, so rows arrive grouped per page, with content in
                    // column and order sequence.
                    cmd = new SqlCommand(@"SELECT p.*, ISNULL(pc.ID, 0) PageContentID, ISNULL(pc.PageID, 0) PageContentPageID, ISNULL(pc.Title, '') PageContentTitle, ISNULL(pc.Description, '') PageContentDescription, ISNULL(pc.PageContent, '') PageContent, ISNULL(pc._colSpan, 0) _colSpan, ISNULL(pc._rowSpan, 0) _rowSpan, ISNULL(pc._order, 0) _order, ISNULL(pc.IsActive, 0) PageContentIsActive, ISNULL(pc.ColNo, 0) ColNo
                                        FROM Pages p LEFT OUTER JOIN PageContent pc
                                        ON p.ID = pc.PageID AND p.SchoolID = pc.SchoolID AND ISNULL(pc.Deleted, 0) = 0
                                        INNER JOIN Teacher_Rights tr ON p.SchoolID = tr.SchoolID AND p.ClassID = tr.ClassID AND p.SectionID = tr.MainSectionID AND p.SubjectID = tr.SubjectMID
                                        WHERE p.SchoolID = @SchoolID AND tr.UserID = @CurrentUser AND p.ClassID = @ClassID AND p.SectionID = @SectionID AND p.SubjectID = @SubjectID AND p.Deleted = 0
                                        ORDER BY p.ParentID, p.[Order], p.ID, pc.PageID, pc.ColNo, pc._order", con);
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(e, "SchoolID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(e, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(e, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(e, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    con.Open();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // A new page dictionary is built for every row, even for repeat rows of
                        // the same page. Only the first one per page is kept below.
                        _p = new Dictionary<string, object>();
                        _p["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        _p["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                        _p["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                        _p["Description"] = jsonObj.jsonObj.getString(dr, "Description", "");
                        _p["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        _p["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                        _p["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                        _p["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                        _p["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID", 0);
                        _p["SemesterID"] = jsonObj.jsonObj.getInt(dr, "SemesterID", 0);
                        _p["ReligionID"] = jsonObj.jsonObj.getInt(dr, "ReligionID", 0);
                        _p["GenderID"] = jsonObj.jsonObj.getInt(dr, "GenderID", 0);
                        _p["GridLayout_Cols"] = jsonObj.jsonObj.getInt(dr, "GridLayout_Cols", 0);
                        _p["IsActive"] = jsonObj.jsonObj.getBool(dr, "IsActive", false);
                        _p["Order"] = jsonObj.jsonObj.getInt(dr, "Order", 0);

                        // Rows of the same page share one list. For page 5 with content 10 and 11,
                        // row one makes a new list holding 10 and stores it under page 5. Row two
                        // finds that entry, reuses the list and adds 11. The kept first dictionary
                        // therefore ends up with both.
                        if (jsonObj.jsonObj.getInt(dr, "PageContentID", 0) != 0 && pagesContent.ContainsKey(jsonObj.jsonObj.getString(dr, "PageContentPageID", "")))
                        {
                            _p["PageContent"] = pagesContent[jsonObj.jsonObj.getString(dr, "PageContentPageID", "")];
                        }
                        else
                        {
                            _p["PageContent"] = new List<Dictionary<string, object>>();
                        }

                        // When the row's parent is already registered as a section, PageSections
                        // is set to that section's dictionary; otherwise it is a new empty list.
                        // Top-level pages have ParentID 0 and always get a list.
                        if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) != 0 && pageSections.ContainsKey(jsonObj.jsonObj.getString(dr, "ParentID", "")))
                        {
                            _p["PageSections"] = pageSections[jsonObj.jsonObj.getString(dr, "ParentID", "")];
                        }
                        else
                        {
                            _p["PageSections"] = new List<Dictionary<string, object>>();
                        }

                        // A PageContentID of 0 comes from ISNULL on rows without content, so no
                        // empty entry is added for them.
                        if (jsonObj.jsonObj.getInt(dr, "PageContentID", 0) != 0)
                        {
                            _pc = new Dictionary<string, object>();
                            _pc["ID"] = jsonObj.jsonObj.getInt(dr, "PageContentID", 0);
                            _pc["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                            _pc["Title"] = jsonObj.jsonObj.getString(dr, "PageContentTitle", "");
                            _pc["Description"] = jsonObj.jsonObj.getString(dr, "PageContentDescription", "");
                            _pc["PageContent"] = jsonObj.jsonObj.getString(dr, "PageContent", "");
                            _pc["IsActive"] = jsonObj.jsonObj.getBool(dr, "PageContentIsActive", false);
                            _pc["colSpan"] = jsonObj.jsonObj.getInt(dr, "_colSpan", 0);
                            _pc["rowSpan"] = jsonObj.jsonObj.getInt(dr, "_rowSpan", 0);
                            _pc["order"] = jsonObj.jsonObj.getInt(dr, "_order", 0);
                            _pc["uid"] = Guid.NewGuid();
                            _pc["ColNo"] = jsonObj.jsonObj.getInt(dr, "ColNo", 0);
                            ((List<Dictionary<string, object>>)_p["PageContent"]).Add(_pc);
                        }
                        // Stored after the append, so the next row of the same page finds the list
                        // that already holds this row's content.
                        pagesContent[jsonObj.jsonObj.getString(dr, "PageContentPageID", "")] = _p["PageContent"];

                        // A ParentID of 0 marks a top-level page, and only the first row per ID is
                        // kept. Other rows are attached only when their parent is a top-level page
                        // already seen, so deeper levels and children read before their parent are
                        // left out.
                        if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) == 0 && !pages.ContainsKey(jsonObj.jsonObj.getString(dr, "ID", "")))
                        {
                            pages[jsonObj.jsonObj.getString(dr, "ID", "")] = _p;
                        }
                        else if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) != 0 && pages.ContainsKey(jsonObj.jsonObj.getString(dr, "ParentID", "")) && !pageSections.ContainsKey(jsonObj.jsonObj.getString(dr, "ID", "")))
                        {
                            ((List<Dictionary<string, object>>)((Dictionary<string, object>)pages[jsonObj.jsonObj.getString(dr, "ParentID", "")])["PageSections"]).Add(_p);
                            // Registering the section here stops its repeat rows from being added
                            // to the parent's PageSections again.
                            pageSections[jsonObj.jsonObj.getString(dr, "ID", "")] = _p;
                        }
                    }
                    dr.Close();
                    con.Close();
                }



                // Only the top-level pages are returned; sections reach the output through their
                // parent's PageSections list.
                foreach (string k in pages.Keys)
                {
                    _ps.Add(pages[k]);
                }

                r.Result = _ps;
            }
            catch (Exception ex)
            {
                // Shares the error code string with web_getPages.
                Utils.handleException(ex, "1-pg-002001", r);
            }

            return Utils.json(r);
        }
        #endregion

        #region WORKING ORG
        /// <summary>
        /// Same single-pass tree build as web_getPages_WORKING, but over a different query and
        /// without ColNo on content entries.
        /// </summary>
        public Stream web_getPages_org(string Args)
        {
            Response r = new Response();
            Dictionary<string, object> pages = new Dictionary<string, object>();
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlDataReader dr = null;
            Dictionary<string, object> _p, _pc;
            List<object> _ps = new List<object>();
            Dictionary<string, object> pageSections = new Dictionary<string, object>();
            Dictionary<string, object> pagesContent = new Dictionary<string, object>();
            try
            {
                Dictionary<string, object> e = Utils.parseObject(Args);


                using (con = Utils.getConnection(CONN_MAIN))
                {
                    // Unlike the other query, this one also filters on p.TeacherID and omits
                    // ColNo. It has no Deleted checks on Pages or PageContent, so deleted rows are
                    // returned too.
                    cmd = new SqlCommand(@"SELECT p.*, ISNULL(pc.ID, 0) PageContentID, ISNULL(pc.PageID, 0) PageContentPageID, ISNULL(pc.Title, '') PageContentTitle, ISNULL(pc.Description, '') PageContentDescription, ISNULL(pc.PageContent, '') PageContent, ISNULL(pc._colSpan, 0) _colSpan, ISNULL(pc._rowSpan, 0) _rowSpan, ISNULL(pc._order, 0) _order, ISNULL(pc.IsActive, 0) PageContentIsActive
                                    FROM Pages p LEFT OUTER JOIN PageContent pc
                                    ON p.ID = pc.PageID AND p.SchoolID = pc.SchoolID
                                    INNER JOIN Teacher_Rights tr ON p.SchoolID = tr.SchoolID AND p.ClassID = tr.ClassID AND p.SectionID = tr.MainSectionID AND p.SubjectID = tr.SubjectMID
                                    WHERE p.SchoolID = @SchoolID AND tr.UserID = @CurrentUser AND p.TeacherID = @TeacherID AND p.ClassID = @ClassID AND p.SectionID = @SectionID AND p.SubjectID = @SubjectID
                                    ORDER BY p.ParentID, p.[Order], p.ID, pc.PageID, pc._order", con);
                    cmd.Parameters.Add(new SqlParameter("@SchoolID", jsonObj.jsonObj.getInt(e, "SchoolID", 0)));
                    // TeacherID is read from Args and defaults to 0 like the other filters.
                    cmd.Parameters.Add(new SqlParameter("@TeacherID", jsonObj.jsonObj.getInt(e, "TeacherID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@ClassID", jsonObj.jsonObj.getInt(e, "ClassID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SectionID", jsonObj.jsonObj.getInt(e, "SectionID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@SubjectID", jsonObj.jsonObj.getInt(e, "SubjectID", 0)));
                    cmd.Parameters.Add(new SqlParameter("@CurrentUser", Utils.getCurrentUser()));

                    con.Open();
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        _p = new Dictionary<string, object>();
                        _p["ID"] = jsonObj.jsonObj.getInt(dr, "ID", 0);
                        _p["ParentID"] = jsonObj.jsonObj.getInt(dr, "ParentID", 0);
                        _p["Title"] = jsonObj.jsonObj.getString(dr, "Title", "");
                        _p["Description"] = jsonObj.jsonObj.getString(dr, "Description", "");
                        _p["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                        _p["TeacherID"] = jsonObj.jsonObj.getInt(dr, "TeacherID", 0);
                        _p["ClassID"] = jsonObj.jsonObj.getInt(dr, "ClassID", 0);
                        _p["SectionID"] = jsonObj.jsonObj.getInt(dr, "SectionID", 0);
                        _p["SubjectID"] = jsonObj.jsonObj.getInt(dr, "SubjectID", 0);
                        _p["SemesterID"] = jsonObj.jsonObj.getInt(dr, "SemesterID", 0);
                        _p["ReligionID"] = jsonObj.jsonObj.getInt(dr, "ReligionID", 0);
                        _p["GenderID"] = jsonObj.jsonObj.getInt(dr, "GenderID", 0);
                        _p["GridLayout_Cols"] = jsonObj.jsonObj.getInt(dr, "GridLayout_Cols", 0);
                        _p["IsActive"] = jsonObj.jsonObj.getBool(dr, "IsActive", false);
                        _p["Order"] = jsonObj.jsonObj.getInt(dr, "Order", 0);

                        // Rows of one page share one content list through pagesContent, as in
                        // web_getPages_WORKING.
                        if (jsonObj.jsonObj.getInt(dr, "PageContentID", 0) != 0 && pagesContent.ContainsKey(jsonObj.jsonObj.getString(dr, "PageContentPageID", "")))
                        {
                            _p["PageContent"] = pagesContent[jsonObj.jsonObj.getString(dr, "PageContentPageID", "")];
                        }
                        else
                        {
                            _p["PageContent"] = new List<Dictionary<string, object>>();
                        }

                        if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) != 0 && pageSections.ContainsKey(jsonObj.jsonObj.getString(dr, "ParentID", "")))
                        {
                            _p["PageSections"] = pageSections[jsonObj.jsonObj.getString(dr, "ParentID", "")];
                        }
                        else
                        {
                            _p["PageSections"] = new List<Dictionary<string, object>>();
                        }

                        // The content entry here has no ColNo key, because the query does not
                        // select that column.
                        if (jsonObj.jsonObj.getInt(dr, "PageContentID", 0) != 0)
                        {
                            _pc = new Dictionary<string, object>();
                            _pc["ID"] = jsonObj.jsonObj.getInt(dr, "PageContentID", 0);
                            _pc["SchoolID"] = jsonObj.jsonObj.getInt(dr, "SchoolID", 0);
                            _pc["Title"] = jsonObj.jsonObj.getString(dr, "PageContentTitle", "");
                            _pc["Description"] = jsonObj.jsonObj.getString(dr, "PageContentDescription", "");
                            _pc["PageContent"] = jsonObj.jsonObj.getString(dr, "PageContent", "");
                            _pc["IsActive"] = jsonObj.jsonObj.getBool(dr, "PageContentIsActive", false);
                            _pc["colSpan"] = jsonObj.jsonObj.getInt(dr, "_colSpan", 0);
                            _pc["rowSpan"] = jsonObj.jsonObj.getInt(dr, "_rowSpan", 0);
                            _pc["order"] = jsonObj.jsonObj.getInt(dr, "_order", 0);
                            _pc["uid"] = Guid.NewGuid();
                            ((List<Dictionary<string, object>>)_p["PageContent"]).Add(_pc);
                        }
                        pagesContent[jsonObj.jsonObj.getString(dr, "PageContentPageID", "")] = _p["PageContent"];

                        // Same rule as before: ParentID 0 rows become top-level pages, and a child
                        // is attached only when its top-level parent was read first.
                        if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) == 0 && !pages.ContainsKey(jsonObj.jsonObj.getString(dr, "ID", "")))
                        {
                            pages[jsonObj.jsonObj.getString(dr, "ID", "")] = _p;
                        }
                        else if (jsonObj.jsonObj.getInt(dr, "ParentID", 0) != 0 && pages.ContainsKey(jsonObj.jsonObj.getString(dr, "ParentID", "")) && !pageSections.ContainsKey(jsonObj.jsonObj.getString(dr, "ID", "")))
                        {
                            ((List<Dictionary<string, object>>)((Dictionary<string, object>)pages[jsonObj.jsonObj.getString(dr, "ParentID", "")])["PageSections"]).Add(_p);
                            pageSections[jsonObj.jsonObj.getString(dr, "ID", "")] = _p;
                        }
                    }
                    dr.Close();
                    con.Close();
                }

                foreach (string k in pages.Keys)
                {
                    _ps.Add(pages[k]);
                }

                r.Result = _ps;
            }
            catch (Exception ex)
            {
                // Shares the error code string with the other two page methods.
                Utils.handleException(ex, "1-pg-002001", r);
            }

            return Utils.json(r);
        }
        #endregion
        #endregion pages
        #endregion
    }
}
