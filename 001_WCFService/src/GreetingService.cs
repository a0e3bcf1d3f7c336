/*
 * Turns a JSON parameter object into a SQL Server SELECT, runs it on the named database and
 * returns the rows as a JSON stream wrapped in a Response. Both methods take the same path. They
 * authenticate the caller, read the options through Utils.parseObject and the
 * getValue/getString/getInt helpers, and assemble the statement in pooled StringBuilders. Then
 * they open the connection from Utils.getConnection, send SET ARITHABORT ON and copy each row into
 * a dictionary. query builds a plain SELECT with optional WHERE, GROUP BY, HAVING and ORDER BY,
 * while queryPaging wraps the same kind of SELECT in a ROW_NUMBER common table expression so it
 * can return one window of rows plus a total. Columns refused by a user-right check are flagged on
 * their own field dictionary while the select list is built, and the row-reading loop depends on
 * that flag.
 */
using AdvancedStringBuilder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Text;
using static WCF.Service.jsonObj.jsonObj;
using static WCF.Service.Utils;

namespace WCF.Service
{
    /// <summary>
    /// Rest API Service
    /// </summary>
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// query data from database
        /// </summary>
        /// <param name="Parameters"></param>
        /// <returns></returns>
        public Stream query(String Parameters)
        {
            // The Response is serialized at the end in every branch, so a failed login or a thrown
            // error still yields a JSON body holding whatever Utils.handleSessionError or
            // Utils.handleException put into it.
            Response response = new Response();
            // Declared outside the try so the finally block can hand them to Utils.disposeSQL even
            // when building or running the query throws part way through.
            SqlDataReader reader = null;
            SqlConnection connection = null;
            SqlCommand cmd = null;

            //authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                // An unauthenticated call does no database work: the parameters are not parsed and
                // no connection is opened.
                Utils.handleSessionError(response);
            }
            else
            {
                // Kept apart from the builder so the catch block can log the statement; if the
                // failure comes before the statement is finished, the log shows only this starting
                // text.
                string sql = "SELECT ";
                // A new pool is created on each call, so the rented builder belongs to this call
                // alone; it is cleared before being handed back.
                var pool = StringBuilderPool.Create();
                StringBuilder queryString = pool.Rent();
                queryString.Append("SELECT ");
                try
                {
                    string dbName;
                    string tableName;
                    System.Collections.ArrayList returnFields;
                    System.Collections.ArrayList queryFields;
                    System.Collections.ArrayList havingFields;
                    System.Collections.ArrayList filters;
                    System.Collections.ArrayList orderBy;

                    string groupBy;
                    string top;
                    bool distinict = false;
                    bool selectAll = false;
                    bool unifiedName = false;
                    string dateFormat;

                    // Parse parameters
                    Dictionary<string, object> data = Utils.parseObject(Parameters);
                    // Every option falls back to a default when its key is absent. The casts
                    // expect lists as ArrayList, list entries as Dictionary<string, object> and
                    // flags as bool, so a value of another shape throws InvalidCastException and
                    // ends in the catch block.
                    dbName = getValue(data, "dbName", "").ToString();
                    tableName = getValue(data, "tableName", "").ToString();
                    returnFields = (ArrayList)getValue(data, "returnFields", new ArrayList());
                    queryFields = (ArrayList)getValue(data, "queryFields", new ArrayList());
                    havingFields = (ArrayList)getValue(data, "havingFields", new ArrayList());
                    filters = (ArrayList)getValue(data, "filters", new ArrayList());
                    groupBy = getValue(data, "groupBy", "").ToString();
                    // top is inserted into the SQL exactly as sent, so it must carry its own
                    // keyword, e.g. "TOP 10" gives "SELECT  TOP 10 ..." after the SELECT prefix.
                    top = getValue(data, "top", "").ToString();
                    orderBy = (ArrayList)getValue(data, "orderBy", new ArrayList());
                    distinict = (bool)getValue(data, "distinct", false);
                    selectAll = (bool)getValue(data, "selectAll", false);
                    unifiedName = (bool)getValue(data, "unifiedName", false);
                    // dateFormat is a .NET custom format string applied only to DateTime values
                    // when rows are read; the default renders day, month and four-digit year
                    // separated by slashes.
                    dateFormat = getString(data, "dateFormat", "dd/MM/yyyy");

                    List<object> results = new List<object>();
                    Dictionary<string, object> theRow = null;
                    string _connectionDB = dbName;
                    // The database is chosen by the dbName option; the using block disposes the
                    // connection when it ends, and the finally block also passes it to
                    // Utils.disposeSQL.
                    using (connection = Utils.getConnection(_connectionDB))
                    {
                        // The command is created before any clause is built so parameters can be
                        // attached while the WHERE and HAVING text is written; its connection and
                        // text are set only once the whole statement exists.
                        cmd = new System.Data.SqlClient.SqlCommand();

                        // DISTINCT and the top text must come directly after SELECT and before the
                        // first column, which is why they are appended before the select list.
                        if (distinict)
                        {
                            queryString.Append(" DISTINCT ");
                        }
                        if (top != "")
                        {
                            queryString.Append(" ").Append(top);
                        }

                        if (!selectAll)
                        {
                            // Builds the select list in request order, one "expression AS name, "
                            // piece per allowed field.
                            for (int i = 0; i < returnFields.Count; i++)
                            {
                                Dictionary<string, object> returnField = (Dictionary<string, object>)returnFields[i];

                                // A field with a userRight key is kept only when checkUserRight
                                // approves that right for the user tied to the current token,
                                // checked against DBRights.PRICES; a field without the key is
                                // always kept.
                                bool allowed = !returnField.ContainsKey("userRight") || (returnField.ContainsKey("userRight") && checkUserRight(authentication.GetUserByToken().ToString(), getString(returnField, "userRight", ""), DBRights.PRICES));
                                if (allowed)
                                {
                                    // fieldIsNull supplies the fallback for ISNULL, and an empty
                                    // value is turned into the SQL literal '' so the call stays
                                    // valid, e.g. fieldName Price with fieldIsNull 0 gives
                                    // ISNULL(Price,0) AS Price.
                                    if (returnField.ContainsKey("fieldIsNull"))
                                    {
                                        string fieldIsNull = returnField["fieldIsNull"].ToString();
                                        if (fieldIsNull == "")
                                        {
                                            fieldIsNull = "''";
                                        }
                                        queryString.Append("ISNULL(").Append(returnField["fieldName"].ToString()).Append(",").Append(fieldIsNull).Append(")");
                                    }
                                    else
                                    {
                                        queryString.Append(returnField["fieldName"].ToString());
                                    }

                                    // Every selected column gets an explicit AS name, the alias
                                    // when one is given and the field name otherwise, because the
                                    // reading loop looks each column up in the reader by exactly
                                    // that name.
                                    if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                    {
                                        queryString.Append(" AS ").Append(returnField["fieldAlias"].ToString());
                                    }
                                    else
                                    {
                                        queryString.Append(" AS ").Append(returnField["fieldName"].ToString());
                                    }

                                    queryString.Append(", ");
                                }
                                else
                                {
                                    // The flag is written into the request's own field dictionary
                                    // so the reading loop skips this entry; without it the loop
                                    // would ask the reader for a column the SELECT never produced.
                                    returnField["excluded"] = true;
                                }
                            }

                            // Removes the comma of the trailing ", " and leaves its space before
                            // FROM, e.g. "SELECT a AS a, " becomes "SELECT a AS a ".
                            queryString.Remove(queryString.Length - 2, 1);
                        }
                        else
                        {
                            // With selectAll the returnFields list is ignored for the select list
                            // and the reading loop copies whatever columns come back.
                            queryString.Append("*");
                        }

                        queryString.Append(" FROM ").Append(tableName);

                        // WHERE is written only when at least one condition entry exists.
                        if (queryFields.Count > 0)
                        {
                            queryString.Append(" WHERE");
                        }

                        // Each entry is joined by its own appendAs word, written directly after
                        // WHERE or after the previous condition, so the first entry's appendAs
                        // lands right after WHERE.
                        for (int i = 0; i < queryFields.Count; i++)
                        {
                            Dictionary<string, object> whereClause = (Dictionary<string, object>)queryFields[i];
                            // A missing inLine key makes the lookup throw; the empty catch keeps
                            // inLine false, so such an entry is treated as a parameterized
                            // condition.
                            bool inLine = false;
                            try
                            {
                                inLine = Utils.getBool(whereClause["inLine"].ToString());
                            }
                            catch (Exception)
                            {
                            }

                            if (inLine)
                            {
                                // Inline entries put fieldValue into the SQL text with no space
                                // after the operator and add no parameter, e.g. appendAs AND,
                                // fieldName Id, fieldOperator IN and fieldValue (1,2) give " AND
                                // Id IN(1,2)".
                                queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" ").Append(whereClause["fieldName"].ToString()).Append(" ").Append(whereClause["fieldOperator"].ToString()).Append(whereClause["fieldValue"].ToString());
                            }
                            else
                            {
                                // A value that Utils.isDate accepts is compared against the column
                                // cast to DateTime, with the value converted by Utils.getSQLDate;
                                // any other value is bound as a string parameter.
                                if (Utils.isDate(whereClause["fieldValue"].ToString()))
                                {
                                    queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" CAST(").Append(whereClause["fieldName"].ToString()).Append(" AS DateTime) ")
                                               .Append(whereClause["fieldOperator"].ToString()).Append(" @val").Append(i);
                                    // The parameter name uses the loop index, so the third entry
                                    // binds @val2; inline entries leave their index unused, and
                                    // each name is matched only to its own placeholder.
                                    cmd.Parameters.Add(new SqlParameter("@val" + i, Utils.getSQLDate(whereClause["fieldValue"].ToString())));
                                }
                                else
                                {
                                    queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" ").Append(whereClause["fieldName"].ToString()).Append(" ")
                                               .Append(whereClause["fieldOperator"].ToString()).Append(" @val").Append(i);
                                    cmd.Parameters.Add(new SqlParameter("@val" + i, whereClause["fieldValue"].ToString()));
                                }
                            }

                        }

                        // groupBy is raw SQL text placed after GROUP BY as sent.
                        if (groupBy != "")
                        {
                            queryString.Append(" GROUP BY ").Append(groupBy);
                        }

                        if (havingFields.Count > 0)
                        {
                            queryString.Append(" HAVING");
                        }

                        // HAVING entries follow the same rules as WHERE entries but bind @hval
                        // followed by the index, so their names never clash with the @val names
                        // added by the WHERE loop.
                        for (int i = 0; i < havingFields.Count; i++)
                        {
                            Dictionary<string, object> whereClause = (Dictionary<string, object>)havingFields[i];
                            bool inLine = false;
                            try
                            {
                                inLine = Utils.getBool(whereClause["inLine"].ToString());
                            }
                            catch (Exception)
                            {

                            }
                            if (inLine)
                            {
                                queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" ").Append(whereClause["fieldName"].ToString()).Append(" ").Append(whereClause["fieldOperator"].ToString()).Append(whereClause["fieldValue"].ToString());
                            }
                            else
                            {
                                if (Utils.isDate(whereClause["fieldValue"].ToString()))
                                {
                                    queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" CAST(").Append(whereClause["fieldName"].ToString()).Append(" AS DateTime) ")
                                               .Append(whereClause["fieldOperator"].ToString()).Append(" @hval").Append(i);
                                    cmd.Parameters.Add(new SqlParameter("@hval" + i, Utils.getSQLDate(whereClause["fieldValue"].ToString())));
                                }
                                else
                                {
                                    queryString.Append(" ").Append(whereClause["appendAs"].ToString()).Append(" ").Append(whereClause["fieldName"].ToString()).Append(" ")
                                               .Append(whereClause["fieldOperator"].ToString()).Append(" @hval").Append(i);
                                    cmd.Parameters.Add(new SqlParameter("@hval" + i, whereClause["fieldValue"].ToString()));
                                }
                            }
                        }

                        if (orderBy.Count > 0)
                        {
                            queryString.Append(" ORDER BY ");
                        }

                        // Each entry adds its field name and, when present, its direction text,
                        // e.g. [{fieldName: Name, direction: DESC}, {fieldName: Id}] gives " ORDER
                        // BY Name DESC, Id " after the trailing comma is removed.
                        for (int i = 0; i < orderBy.Count; i++)
                        {
                            Dictionary<string, object> orderByClause = (Dictionary<string, object>)orderBy[i];
                            string fieldName = "";
                            fieldName = orderByClause["fieldName"].ToString();
                            queryString.Append(fieldName);

                            if (orderByClause.ContainsKey("direction"))
                            {
                                queryString.Append(" ").Append(orderByClause["direction"].ToString());
                            }
                            queryString.Append(", ");
                        }
                        if (orderBy.Count > 0)
                        {
                            queryString.Remove(queryString.Length - 2, 1);
                        }

                        // The finished statement is copied out so it can be set on the command and
                        // written to the error log.
                        sql = queryString.ToString();

                        // The builder is cleared and returned before the query runs because its
                        // text now lives in sql.
                        queryString.Clear();
                        pool.Return(queryString);

                        cmd.Connection = connection;
                        cmd.CommandText = sql;
                        connection.Open();
                        // SET ARITHABORT ON is a session setting, so it has to run on this same
                        // opened connection before the reader for it to apply to the query.
                        SqlCommand cmdf = new SqlCommand("SET ARITHABORT ON", connection);
                        cmdf.ExecuteNonQuery();

                        reader = cmd.ExecuteReader();
                        // Each row becomes a new dictionary from column name to value, added to
                        // results in the order the reader returns them.
                        while (reader.Read())
                        {
                            theRow = new Dictionary<string, object>();

                            if (!selectAll)
                            {
                                //limit which columnes should be returned
                                for (int i = 0; i < returnFields.Count; i++)
                                {
                                    // Entries are visited in request order, so keys are added to
                                    // each row dictionary in that order.
                                    Dictionary<string, object> returnField = (Dictionary<string, object>)returnFields[i];
                                    if (!getBool(returnField, "excluded", false))
                                    {
                                        if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                        {
                                            // When an alias is set it serves as both the reader
                                            // column name and the key in the row dictionary.
                                            object val = reader[returnField["fieldAlias"].ToString()];
                                            // Only values whose runtime type is DateTime are
                                            // turned into text with dateFormat; DBNull and every
                                            // other type are stored exactly as the reader returned
                                            // them.
                                            if (val.GetType() == DateTime.Now.GetType())
                                            {
                                                theRow[returnField["fieldAlias"].ToString()] = String.Format("{0:" + dateFormat + "}", val);
                                            }
                                            else
                                            {
                                                theRow[returnField["fieldAlias"].ToString()] = val;
                                            }
                                        }
                                        else
                                        {
                                            object val = reader[returnField["fieldName"].ToString()];
                                            if (val.GetType() == DateTime.Now.GetType())
                                            {
                                                theRow[returnField["fieldName"].ToString()] = String.Format("{0:" + dateFormat + "}", val);
                                            }
                                            else
                                            {
                                                theRow[returnField["fieldName"].ToString()] = val;
                                            }
                                        }
                                    }

                                }
                            }
                            else
                            {
                                //return all columns in database
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // With selectAll every column the reader returns is copied,
                                    // keyed by its SQL column name, and dates are formatted the
                                    // same way as above.
                                    if (reader.GetValue(i).GetType() == DateTime.Now.GetType())
                                    {
                                        // unifiedName upper-cases the first letter and lower-cases
                                        // the rest, e.g. CUSTOMER_NAME becomes Customer_name; two
                                        // columns that then map to the same key share one entry,
                                        // and the later column's value wins.
                                        if (unifiedName)
                                        {
                                            theRow[reader.GetName(i).ToCharArray()[0].ToString().ToUpper() + reader.GetName(i).Substring(1).ToLower()] = String.Format("{0:" + dateFormat + "}", reader.GetValue(i));

                                        }
                                        else
                                        {
                                            theRow[reader.GetName(i)] = String.Format("{0:" + dateFormat + "}", reader.GetValue(i));
                                        }

                                    }
                                    else
                                    {
                                        if (unifiedName)
                                        {
                                            theRow[reader.GetName(i).ToCharArray()[0].ToString().ToUpper() + reader.GetName(i).Substring(1).ToLower()] = reader.GetValue(i);
                                        }
                                        else
                                        {
                                            theRow[reader.GetName(i)] = reader.GetValue(i);
                                        }
                                    }
                                }
                            }
                            results.Add(theRow);
                        }
                        reader.Close();
                        connection.Close();
                    }
                    // Result is set only after every row has been read; on an exception the catch
                    // block fills the response instead.
                    response.Result = results;
                }
                catch (Exception ex)
                {
                    // Logs the error code together with the SQL text built so far, which is enough
                    // to rerun a failing statement by hand.
                    Utils.handleException(ex, "1-gen-005004", response);
                    Utils.writeToErrorLog("1-gen-005004 " + sql);
                }
                finally
                {
                    Utils.disposeSQL(connection, cmd, reader);
                }
            }

            // The response is serialized by Utils.json whether it holds rows, a session error or
            // an exception.
            return Utils.json(response);

        }

        /// <summary>
        /// Returns one window of rows from a SELECT built much like the one in query, numbered by
        /// ROW_NUMBER in a common table expression, with each row also carrying _total and
        /// _rowNumber. Unlike query, the WHERE, GROUP BY, HAVING, ORDER BY and select list are
        /// built in separate builders and joined at the end. A default ORDER BY is always chosen,
        /// and dates are compared on their date part only.
        /// </summary>
        public Stream queryPaging(String Parameters)
        {
            Response response = new Response();
            SqlDataReader reader = null;
            SqlConnection connection = null;
            SqlCommand cmd = null;
            // Holds the SET ARITHABORT command so the finally block can pass it to
            // Utils.disposeSQL as well.
            SqlCommand cmdtotalCount = null;

            //authenticate user
            if (!authentication.AuthenticateUser(""))
            {
                Utils.handleSessionError(response);
            }
            else
            {
                string sql = "";
                string queryFieldsSQLPaging = " WHERE ";
                try
                {
                    string dbName;
                    string tableName;
                    System.Collections.ArrayList returnFields;
                    System.Collections.ArrayList queryFields;
                    System.Collections.ArrayList havingFields;
                    System.Collections.ArrayList filters;
                    System.Collections.ArrayList orderBy;

                    string groupBy;
                    string top;
                    bool distinict = false;
                    bool selectAll = false;
                    bool unifiedName = false;
                    string dateFormat;
                    int page = 0;
                    int pageSize = 0;
                    bool inLine;
                    string totalField = "";

                    // Parse parameters
                    Dictionary<string, object> data = Utils.parseObject(Parameters);
                    dbName = getValue(data, "dbName", "").ToString();
                    tableName = getValue(data, "tableName", "").ToString();
                    returnFields = (ArrayList)getValue(data, "returnFields", new ArrayList());
                    queryFields = (ArrayList)getValue(data, "queryFields", new ArrayList());
                    havingFields = (ArrayList)getValue(data, "havingFields", new ArrayList());
                    filters = (ArrayList)getValue(data, "filters", new ArrayList());
                    groupBy = getValue(data, "groupBy", "").ToString();
                    // The top text is lower-cased and every "top" removed so only the count
                    // remains, e.g. "TOP 10" becomes " 10". That text is later placed after TOP
                    // and also used as the _total column.
                    top = getValue(data, "top", "").ToString().ToLower().Replace("top", "");
                    orderBy = (ArrayList)getValue(data, "orderBy", new ArrayList());
                    distinict = (bool)getValue(data, "distinct", false);
                    selectAll = (bool)getValue(data, "selectAll", false);
                    unifiedName = (bool)getValue(data, "unifiedName", false);
                    dateFormat = getString(data, "dateFormat", "dd/MM/yyyy");
                    // page acts as a zero-based row offset rather than a page number: rows whose
                    // rn is above page and at most page + pageSize are returned, so page 20 with
                    // pageSize 10 gives rows 21 to 30.
                    page = getInt(data, "page", 0);
                    pageSize = getInt(data, "pageSize", 0);
                    // This request-level inLine flag only picks which branch joins the WHERE
                    // conditions below; each condition entry still carries its own inLine key.
                    inLine = (bool)getValue(data, "inLine", false);
                    // One builder is rented per clause plus one for the final text and one for the
                    // collected conditions; all are cleared and returned once finalCommandText has
                    // been built.
                    var pool = StringBuilderPool.Create();
                    var whereClause = pool.Rent();
                    var groupByClause = pool.Rent();
                    var havingClause = pool.Rent();
                    var orderByClause = pool.Rent();
                    var selectFieldNames = pool.Rent();
                    var selectFields = pool.Rent();
                    var conditions = pool.Rent();

                    List<object> results = new List<object>();
                    Dictionary<string, object> theRow = null;
                    string _connectionDB = dbName;
                    using (connection = Utils.getConnection(_connectionDB))
                    {
                        cmd = new System.Data.SqlClient.SqlCommand();
                        // WHERE is written only when at least one condition entry exists, and
                        // conditions are collected in their own builder first.
                        if (queryFields.Count > 0)
                        {
                            whereClause.Append(" WHERE ");
                            string filterWhereClause = "";
                            for (int i = 0; i < queryFields.Count; i++)
                            {
                                Dictionary<string, object> whereClauseI = (Dictionary<string, object>)queryFields[i];
                                bool inLineI = false;
                                try
                                {
                                    // Reads the entry's flag with false as the default; the catch
                                    // keeps it false if the read throws.
                                    inLineI = getBool(whereClauseI, "inLine", false);
                                }
                                catch (Exception)
                                {
                                }

                                if (inLineI)
                                {
                                    filterWhereClause = "";
                                    // Same inline form as in query: fieldValue goes into the text
                                    // directly after the operator with no space and no parameter.
                                    conditions.Append(" ").Append(whereClauseI["appendAs"].ToString()).Append(" ").Append(whereClauseI["fieldName"].ToString()).Append(" ").Append(whereClauseI["fieldOperator"].ToString()).Append(whereClauseI["fieldValue"].ToString());

                                }
                                else
                                {
                                    if (Utils.isDate(whereClauseI["fieldValue"].ToString()))
                                    {
                                        // Paging compares dates as CAST(... AS Date), which drops
                                        // the time part of the column, whereas query casts to
                                        // DateTime.
                                        conditions.Append(" ").Append(whereClauseI["appendAs"].ToString()).Append(" CAST(").Append(whereClauseI["fieldName"].ToString()).Append(" AS Date) ")
                                                .Append(whereClauseI["fieldOperator"].ToString()).Append(" @val").Append(i);
                                        cmd.Parameters.Add(new SqlParameter("@val" + i, Utils.getSQLDate(whereClauseI["fieldValue"].ToString())));
                                    }
                                    else
                                    {
                                        conditions.Append(" ").Append(whereClauseI["appendAs"].ToString()).Append(" ").Append(whereClauseI["fieldName"].ToString()).Append(" ")
                                                .Append(whereClauseI["fieldOperator"].ToString()).Append(" @val").Append(i);
                                        cmd.Parameters.Add(new SqlParameter("@val" + i, whereClauseI["fieldValue"].ToString()));
                                    }
                                }
                            }

                            // Both branches place the collected conditions after WHERE; which one
                            // runs depends on the inLine option and on dbName being HR, Accounting
                            // or Membership.
                            if (inLine == false && (dbName != "HR" && dbName != "Accounting" && dbName != "Membership"))
                            {
                                whereClause.Append(filterWhereClause).Append(conditions.ToString());
                            }
                            else
                            {
                                whereClause.Append(conditions.ToString());
                            }
                        }
                        //deal with group by clause
                        if (groupBy != "")
                        {
                            // groupBy is raw SQL text, kept in its own builder until the inner
                            // SELECT is assembled.
                            groupByClause.Append(" GROUP BY ").Append(groupBy);
                        }

                        //deal with having clase
                        if (havingFields.Count > 0)
                        {
                            havingClause.Append(" HAVING");
                        }
                        // HAVING entries follow the WHERE rules, with the same date cast to Date,
                        // and bind @hval names so they never clash with the @val names.
                        for (int i = 0; i < havingFields.Count; i++)
                        {
                            Dictionary<string, object> whereClauseI2 = (Dictionary<string, object>)havingFields[i];
                            bool inLine2 = false;
                            try
                            {
                                inLine2 = Utils.getBool(whereClauseI2["inLine"].ToString());
                            }
                            catch (Exception)
                            {

                            }
                            if (inLine2)
                            {
                                havingClause.Append(" ").Append(whereClauseI2["appendAs"].ToString()).Append(" ").Append(whereClauseI2["fieldName"].ToString()).Append(" ").Append(whereClauseI2["fieldOperator"].ToString()).Append(whereClauseI2["fieldValue"].ToString());
                            }
                            else
                            {
                                if (Utils.isDate(whereClauseI2["fieldValue"].ToString()))
                                {
                                    havingClause.Append(" ").Append(whereClauseI2["appendAs"].ToString()).Append(" CAST(").Append(whereClauseI2["fieldName"].ToString()).Append(" AS Date) ")
                                               .Append(whereClauseI2["fieldOperator"].ToString()).Append(" @hval").Append(i);
                                    cmd.Parameters.Add(new SqlParameter("@hval" + i, Utils.getSQLDate(whereClauseI2["fieldValue"].ToString())));
                                }
                                else
                                {
                                    havingClause.Append(" ").Append(whereClauseI2["appendAs"].ToString()).Append(" ").Append(whereClauseI2["fieldName"].ToString()).Append(" ")
                                               .Append(whereClauseI2["fieldOperator"].ToString()).Append(" @hval").Append(i);
                                    cmd.Parameters.Add(new SqlParameter("@hval" + i, whereClauseI2["fieldValue"].ToString()));
                                }
                            }
                        }

                        //deal with filed to return for selecting
                        string fieldNames = "";
                        if (!selectAll)
                        {
                            // Without selectAll a select list is required, so an empty
                            // returnFields throws ApplicationException, which is caught below and
                            // reported as 1-gen-1004.
                            if (returnFields.Count <= 0)
                                throw new ApplicationException("Select all and return fields are not provided");

                            for (int i = 0; i < returnFields.Count; i++)
                            {
                                Dictionary<string, object> returnField = (Dictionary<string, object>)returnFields[i];
                                // totalField is overwritten on each pass, so after the loop it
                                // holds the last entry's fieldName.
                                totalField = returnField["fieldName"].ToString();

                                // Same right check as in query; a refused field is flagged as
                                // excluded so the reading loop skips it.
                                if (!returnField.ContainsKey("userRight") || (returnField.ContainsKey("userRight") && checkUserRight(authentication.GetUserByToken().ToString(), getString(returnField, "userRight", ""), DBRights.PRICES)))
                                {
                                    if (returnField.ContainsKey("fieldIsNull"))
                                    {
                                        string fieldIsNull = returnField["fieldIsNull"].ToString();
                                        if (fieldIsNull == "")
                                        {
                                            fieldIsNull = "''";
                                        }
                                        selectFields.Append("ISNULL(").Append(returnField["fieldName"].ToString()).Append(",").Append(fieldIsNull).Append(")");
                                    }
                                    else
                                    {
                                        selectFields.Append(returnField["fieldName"].ToString());
                                    }

                                    if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                    {
                                        selectFields.Append(" AS ").Append(returnField["fieldAlias"].ToString());
                                    }
                                    else
                                    {
                                        selectFields.Append(" AS ").Append(returnField["fieldName"].ToString());
                                    }

                                    selectFields.Append(", ");
                                }
                                else
                                {
                                    returnField["excluded"] = true;
                                }
                                //deal with order by
                                if (returnField["fieldName"].ToString().ToLower() == "id")
                                {
                                    if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                    {
                                        if (returnField["fieldAlias"].ToString().ToLower() == "id")
                                        {
                                            orderByClause.Append(" ORDER BY ID ");
                                        }
                                    }
                                    else
                                    {
                                        orderByClause.Append(" ORDER BY ID ");
                                    }
                                }
                                else
                                {
                                    if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                    {
                                        if (returnField["fieldAlias"].ToString().ToLower() == "id")
                                        {
                                            orderByClause.Append(" ORDER BY ID ");
                                        }
                                    }
                                }
                            }
                            // When no id column was found, the first entry sets the order, using
                            // its alias if it has one, because the outer query sees only the names
                            // the inner SELECT gives its columns, e.g. {fieldName: Name,
                            // fieldAlias: FullName} gives ORDER BY FullName.
                            if (orderByClause.Length == 0)
                            {
                                Dictionary<string, object> returnField = (Dictionary<string, object>)returnFields[0];
                                orderByClause.Append(" ORDER BY ").Append(returnField["fieldName"].ToString());
                                if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                {
                                    orderByClause.Clear();
                                    orderByClause.Append(" ORDER BY ").Append(returnField["fieldAlias"].ToString());
                                }

                            }
                            // Removes the comma of the trailing ", " from the select list, as in
                            // query.
                            selectFields.Remove(selectFields.Length - 2, 1);
                        }
                        else
                        {
                            // With selectAll the order falls back to ORDER BY ID, so the queried
                            // table or view needs an ID column for ROW_NUMBER to be valid.
                            selectFields.Append("*");
                            totalField = "*";
                            orderByClause.Append(" ORDER BY ID");
                        }

                        //custom order by overrides the default one
                        if (orderBy.Count > 0)
                        {
                            // A request's orderBy list replaces whatever default was built above,
                            // written in the same form as in query.
                            orderByClause.Clear();
                            orderByClause.Append(" ORDER BY ");
                            for (int i = 0; i < orderBy.Count; i++)
                            {
                                Dictionary<string, object> orderByClause2 = (Dictionary<string, object>)orderBy[i];
                                string fieldName = "";
                                fieldName = orderByClause2["fieldName"].ToString();
                                orderByClause.Append(fieldName);

                                if (orderByClause2.ContainsKey("direction"))
                                {
                                    orderByClause.Append(" ").Append(orderByClause2["direction"].ToString());
                                }
                                orderByClause.Append(", ");
                            }
                            if (orderBy.Count > 0)
                            {
                                orderByClause.Remove(orderByClause.Length - 2, 1);
                            }
                        }

                        cmd.Parameters.Add(new SqlParameter("@TotalField", totalField));
                        queryFieldsSQLPaging = whereClause.ToString();
                        string groupByText = groupByClause.ToString();
                        string orderByText = orderByClause.ToString();
                        string havingText = havingClause.ToString();
                        fieldNames = selectFields.ToString();
                        // The inner SELECT holds DISTINCT, the fields, the table, WHERE, GROUP BY
                        // and HAVING but no ORDER BY, since the order is applied by ROW_NUMBER in
                        // the outer query.
                        selectFieldNames.Append("SELECT ").Append(distinict ? " DISTINCT " : "").Append(fieldNames).Append(" FROM ").Append(tableName).Append(" ").Append(queryFieldsSQLPaging).Append(" ").Append(groupByText).Append(" ").Append(havingText);
                        var withClause = selectFieldNames.ToString();
                        selectFieldNames.Clear();
                        // Produces ";WITH CTE AS (SELECT [TOP n] ROW_NUMBER() OVER (ORDER BY ...)
                        // AS rn, COUNT(*) OVER() AS _total, * FROM (inner) SUB) SELECT * FROM CTE
                        // WHERE rn > @startRow AND rn <= @endRow". The leading semicolon ends any
                        // earlier statement, which WITH requires.
                        selectFieldNames.Append(";WITH CTE AS (SELECT ");
                        selectFieldNames.Append(!string.IsNullOrEmpty(top) ? " TOP " + top : "");
                        selectFieldNames.Append(" ROW_NUMBER() OVER (").Append(orderByText).Append(") AS rn, ");
                        // Without top, _total is COUNT(*) OVER() across the whole inner result,
                        // the number of matching rows before paging; with top, _total is the top
                        // number itself.
                        selectFieldNames.Append(!string.IsNullOrEmpty(top) ? top : "COUNT(*) OVER()");
                        selectFieldNames.Append(" AS _total, * FROM (").Append(withClause).Append(") SUB) SELECT * FROM CTE WHERE rn > @startRow AND rn <= @endRow");
                        var finalCommandText = selectFieldNames.ToString();
                        // Every builder is cleared before it goes back to the pool, since the
                        // finished text has already been copied into finalCommandText.
                        selectFieldNames.Clear();
                        groupByClause.Clear();
                        havingClause.Clear();
                        orderByClause.Clear();
                        whereClause.Clear();
                        selectFields.Clear();
                        conditions.Clear();
                        pool.Return(selectFieldNames);
                        pool.Return(groupByClause);
                        pool.Return(havingClause);
                        pool.Return(orderByClause);
                        pool.Return(whereClause);
                        pool.Return(selectFields);
                        pool.Return(conditions);

                        // @startRow and @endRow bound the rn window in the outer WHERE.
                        cmd.Parameters.Add(new SqlParameter("@startRow", page));
                        cmd.Parameters.Add(new SqlParameter("@endRow", page + pageSize));

                        cmd.Connection = connection;
                        cmd.CommandText = finalCommandText;
                        connection.Open();
                        // The using block disposes the ARITHABORT command right after it runs,
                        // while the setting stays on the connection for the paged query.
                        using (cmdtotalCount = new SqlCommand("SET ARITHABORT ON", connection))
                        {
                            cmdtotalCount.ExecuteNonQuery();
                        }
                        // A CommandTimeout of 0 lets the paged query run with no time limit.
                        cmd.CommandTimeout = 0;
                        reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            theRow = new Dictionary<string, object>();

                            if (!selectAll)
                            {
                                //limit which columnes should be returned
                                for (int i = 0; i < returnFields.Count; i++)
                                {
                                    Dictionary<string, object> returnField = (Dictionary<string, object>)returnFields[i];
                                    if (!getBool(returnField, "excluded", false))
                                    {
                                        if (returnField.ContainsKey("fieldAlias") && returnField["fieldAlias"].ToString() != "")
                                        {
                                            object val = reader[returnField["fieldAlias"].ToString()];
                                            if (val.GetType() == DateTime.Now.GetType())
                                            {
                                                theRow[returnField["fieldAlias"].ToString()] = String.Format("{0:" + dateFormat + "}", val);
                                            }
                                            else
                                            {
                                                theRow[returnField["fieldAlias"].ToString()] = val;
                                            }
                                        }
                                        else
                                        {
                                            object val = reader[returnField["fieldName"].ToString()];
                                            if (val.GetType() == DateTime.Now.GetType())
                                            {
                                                theRow[returnField["fieldName"].ToString()] = String.Format("{0:" + dateFormat + "}", val);
                                            }
                                            else
                                            {
                                                theRow[returnField["fieldName"].ToString()] = val;
                                            }
                                        }
                                    }

                                }

                                // _total and _rowNumber come from the CTE's _total and rn columns,
                                // read with getFloat and a default of 0; queryFieldsSQLPaging is
                                // filled from sql.
                                theRow["_total"] = getFloat(reader, "_total", 0f);
                                theRow["_rowNumber"] = getFloat(reader, "rn", 0f);
                                theRow["queryFieldsSQLPaging"] = sql;
                            }
                            else
                            {
                                //return all columns in database
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    if (reader.GetValue(i).GetType() == DateTime.Now.GetType())
                                    {
                                        if (unifiedName)
                                        {
                                            theRow[reader.GetName(i).ToCharArray()[0].ToString().ToUpper() + reader.GetName(i).Substring(1).ToLower()] = String.Format("{0:" + dateFormat + "}", reader.GetValue(i));

                                        }
                                        else
                                        {
                                            theRow[reader.GetName(i)] = String.Format("{0:" + dateFormat + "}", reader.GetValue(i));
                                        }

                                    }
                                    else
                                    {
                                        if (unifiedName)
                                        {
                                            theRow[reader.GetName(i).ToCharArray()[0].ToString().ToUpper() + reader.GetName(i).Substring(1).ToLower()] = reader.GetValue(i);
                                        }
                                        else
                                        {
                                            theRow[reader.GetName(i)] = reader.GetValue(i);
                                        }
                                    }
                                }

                                // The same three extra keys are added when all columns are copied,
                                // so both shapes of result carry the paging data.
                                theRow["_total"] = getFloat(reader, "_total", 0f);
                                theRow["_rowNumber"] = getFloat(reader, "rn", 0f);
                                theRow["queryFieldsSQLPaging"] = sql;
                            }
                            results.Add(theRow);
                        }
                        reader.Close();
                        connection.Close();
                    }
                    // Result is set only after every row in the window has been read; on an
                    // exception the catch blocks fill the response instead.
                    response.Result = results;
                }
                catch (ApplicationException ex)
                {
                    // Both catch blocks report code 1-gen-1004 and log the raw Parameters string
                    // rather than the SQL text.
                    Utils.handleException(ex, "1-gen-1004", response);
                    Utils.writeToErrorLog("1-gen-1004 " + Parameters);
                }
                catch (Exception ex)
                {
                    Utils.handleException(ex, "1-gen-1004", response);
                    Utils.writeToErrorLog("1-gen-1004 " + Parameters);
                }
                finally
                {
                    // Both the ARITHABORT command and the main command are passed on, each
                    // together with the shared connection and reader.
                    Utils.disposeSQL(connection, cmdtotalCount, reader);
                    Utils.disposeSQL(connection, cmd, reader);
                }
            }
            // The response is serialized by Utils.json whether it holds a page of rows, a session
            // error or an exception.
            return Utils.json(response);
        }
    }
}
