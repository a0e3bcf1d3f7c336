/*
 * Builds and runs SQL for a JSON-driven service. saveRecord inserts one record into a named table
 * inside a transaction, optionally taking the key from a counter row in TABLES_SN. queryString
 * only assembles SELECT text from a JSON description and returns that text without running it.
 * queryTree assembles and runs a similar SELECT that adds a per-row child count through a self
 * join on a parent column. The web_ methods read a fixed table, a view or a stored procedure and
 * map each row into a dictionary. Each public method first calls authentication.AuthenticateUser,
 * and every outcome or caught exception is placed in a Response and serialized by Utils.json.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Google.Apis.Auth;
using System.Xml.Serialization;
using WCF.Service.jsonObj;
using System.ServiceModel.Channels;


namespace WCF.Service
{
    public partial class GreetingService : IGreetingService
    {
        /// <summary>
        /// Expects JSON with tableName, record (an object of column name to value) and optionally
        /// tableSNName; on success Result is the new row's ID. Without tableSNName the database
        /// generates the ID, and with it the ID comes from the counter row.
        /// </summary>
        public Stream saveRecord(string Parameters)
        {
            Response _Response = new Response();

            // Authentication runs before any parsing or connection, so an unauthenticated call
            // returns the session-error JSON without touching the database.
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }

            // Declared outside the try so the finally block can pass them to Utils.disposeSQL,
            // even when an exception is thrown partway through.
            SqlConnection Connection = null;
            SqlDataReader Reader = null;
            SqlCommand Command = null;

            try
            {
                Reader = null;
                Dictionary<string, object> jsonParams = Utils.parseObject(Parameters);
                // The record entry is fetched through getString with a default of "{}" and then
                // parsed by Utils.parseObject into its own column-to-value dictionary.
                Dictionary<string, object> Record = Utils.parseObject(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "record", "{}"));

                // These checks run after parsing; the thrown exceptions are caught below and
                // become an error response through Utils.handleException.
                if (string.IsNullOrEmpty(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableName")))
                {
                    throw new Exception("Table Name is not provided");
                }

                // Rejects an empty or absent record string; a record of "{}" is non-empty and
                // passes this check.
                if (string.IsNullOrEmpty(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "record")))
                {
                    throw new Exception("Record is not provided");
                }

                // The using block disposes the connection even if an exception escapes; the same
                // reference also goes to disposeSQL in finally.
                using (Connection = Utils.getConnection(GreetingService.CONN_MAIN))
                {
                    Connection.Open();

                    // One ReadCommitted transaction covers both the counter update and the insert,
                    // so rolling back on a failed insert also undoes the counter increment.
                    using (SqlTransaction _Transaction = Connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {

                        // Holds either the counter value or the database-generated ID; if neither
                        // path sets it to a positive number, the save is rolled back below.
                        int ID = 0;

                        ////gets serial number
                        if (!string.IsNullOrEmpty(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableSNName")))
                        {
                            bool IsSerial = false;
                            // UPDLOCK with HOLDLOCK keeps the counter row locked until the
                            // transaction ends, so concurrent saves for the same Table_Name queue
                            // here and each reads the value left by the previous one.
                            Command = new SqlCommand("SELECT TOP 1 * FROM TABLES_SN WITH (UPDLOCK, HOLDLOCK) WHERE Table_Name = @TableSNName", Connection, _Transaction);
                            Command.Parameters.Add(new SqlParameter("@TableSNName", WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableSNName")));
                            Reader = Command.ExecuteReader();
                            // TOP 1 yields at most one row; if no row matches, IsSerial stays
                            // false and ID stays 0.
                            while (Reader.Read())
                            {
                                // The ID is read from SN whether or not IsSerial is set; only the
                                // increment below depends on IsSerial.
                                IsSerial = WCF.Service.jsonObj.jsonObj.getBool(Reader, "IsSerial", false);
                                ID = WCF.Service.jsonObj.jsonObj.getInt(Reader, "SN");
                            }
                            Reader.Close();

                            // The record takes the current SN and the stored counter moves one
                            // ahead. For example, SN 41 gives this record ID 41 and stores 42 for
                            // the next caller.
                            if (IsSerial)
                            {
                                Command = new SqlCommand("UPDATE TABLES_SN SET SN = @SN WHERE Table_Name = @TableSNName", Connection, _Transaction);
                                Command.Parameters.Add(new SqlParameter("@SN", ID + 1));
                                Command.Parameters.Add(new SqlParameter("@TableSNName", WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableSNName")));
                                // Zero affected rows means the counter row was not updated, so the
                                // transaction is rolled back and the thrown exception ends up in
                                // the catch.
                                if (Command.ExecuteNonQuery() < 1)
                                {
                                    _Transaction.Rollback();
                                    Connection.Close();
                                    throw new Exception("Could not generate serial number");
                                }
                            }
                        }

                        // Rebuilt below as either an identity insert or a counter-keyed insert.
                        string queryString = "";

                        // The command must carry the open transaction, because SqlClient refuses
                        // to run a command on a connection that has a pending local transaction
                        // unless the command is enlisted in it.
                        Command = new SqlCommand();
                        Command.Connection = Connection;
                        Command.Transaction = _Transaction;

                        // Without a counter table, the database generates the key, which is
                        // returned through OUTPUT INSERTED.ID.
                        if (string.IsNullOrEmpty(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableSNName")))
                        {
                            List<string> Columns = new List<string>();
                            List<string> ValueParams = new List<string>();
                            int ParamIndex = 0;
                            // Each field becomes a bracket-quoted column and a positional
                            // parameter @p0, @p1 and so on, in the dictionary's enumeration order,
                            // so columns and values stay aligned.
                            foreach (KeyValuePair<string, object> Field in Record)
                            {
                                Columns.Add(quoteSqlIdentifier(Field.Key));
                                ValueParams.Add("@p" + ParamIndex);
                                // A null JSON value is sent as DBNull.Value so that the column is
                                // written as SQL NULL.
                                Command.Parameters.Add(new SqlParameter("@p" + ParamIndex, Field.Value ?? DBNull.Value));
                                ParamIndex++;
                            }

                            // For example, table "dbo.Items" with record {"Name":"A","Notes":null}
                            // gives INSERT INTO [dbo].[Items]([Name],[Notes]) OUTPUT INSERTED.ID
                            // VALUES(@p0,@p1). An empty record gives an empty column list, which
                            // SQL Server rejects, so the call ends in the catch.
                            queryString = "INSERT INTO " + quoteSqlIdentifier(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableName")) + "(" + string.Join(",", Columns) + ") OUTPUT INSERTED.ID VALUES(" + string.Join(",", ValueParams) + ")";

                            Command.CommandText = queryString;
                            // The OUTPUT value comes back as a scalar; a null or non-integer
                            // result makes int.Parse throw.
                            ID = int.Parse(Command.ExecuteScalar().ToString());
                        }
                        else
                        {
                            // In the counter path, column names and parameter names are built with
                            // trailing commas that are trimmed after the loop.
                            string Values = "";
                            int ParamIndex = 0;
                            queryString = "INSERT INTO " + quoteSqlIdentifier(WCF.Service.jsonObj.jsonObj.getString(jsonParams, "tableName")) + "(";

                            foreach (string Key in Record.Keys)
                            {
                                string ParamName = "@p" + ParamIndex;
                                ParamIndex++;
                                Values += ParamName + ",";
                                queryString += quoteSqlIdentifier(Key) + ",";

                                // Any column named id or code, compared case-insensitively,
                                // receives the counter value in place of the supplied value. For
                                // example, {"ID":0,"Code":"","Name":"X"} with SN 41 inserts ID 41,
                                // Code 41 and Name 'X'.
                                if (!Key.ToLower().Equals("id") && !Key.ToLower().Equals("code"))
                                {
                                    Command.Parameters.Add(new SqlParameter(ParamName, Record[Key] ?? DBNull.Value));
                                }
                                else
                                {
                                    Command.Parameters.Add(new SqlParameter(ParamName, ID));
                                }
                            }

                            // Drops the trailing commas. With an empty record, Values is empty, so
                            // Substring(0, -1) throws and the catch handles it.
                            queryString = queryString.Substring(0, queryString.Length - 1);
                            Values = Values.Substring(0, Values.Length - 1);
                            queryString += ") VALUES(" + Values + ")";

                            Command.CommandText = queryString;

                            // No inserted row sets ID to 0, which routes to the rollback branch. A
                            // counter value of 0 or below also leads there, even after a
                            // successful insert.
                            if (Command.ExecuteNonQuery() < 1)
                            {
                                ID = 0;
                            }
                        }


                        // Only a positive ID commits; ErrorNumber carries the failing ID value, 0
                        // or negative.
                        if (ID < 1)
                        {
                            _Response.Error = true;
                            _Response.ErrorNumber = ID;
                            _Response.Result = "Record could not be saved";
                            // Rolls back both the insert and any counter increment made earlier in
                            // this transaction.
                            _Transaction.Rollback();

                        }
                        else
                        {
                            // Commit happens only here, after the insert succeeded with a usable
                            // ID.
                            _Response.Result = ID;
                            _Transaction.Commit();
                        }
                    }
                    // An explicit close before the using block disposes the connection.
                    Connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Leaving the using blocks through an exception disposes the uncommitted
                // SqlTransaction, which rolls it back.
                Utils.handleException(ex, "1-gen-005009", _Response);
            }
            finally
            {
                // Command holds only the last SqlCommand assigned, so earlier command objects from
                // the counter steps are not passed here.
                Utils.disposeSQL(Connection, Command, Reader);
            }
            return Utils.json(_Response);
        }

        /// <summary>
        /// Wraps each dot-separated part of a table or column name in square brackets. Existing
        /// brackets are removed first, so already quoted input is not quoted twice.
        /// </summary>
        private static string quoteSqlIdentifier(string name)
        {
            // Splitting happens before bracket handling, so a dot inside a bracketed part still
            // separates parts. For example, "a.[b.c]" becomes three parts.
            string[] parts = name.Trim().Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // Unescapes an already bracketed part, turning "]]" back into "]", so that the
                // escaping below does not double it.
                if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                    part = part.Substring(1, part.Length - 2).Replace("]]", "]");
                // Escapes "]" as "]]" inside the brackets. For example, "dbo.[My]]Tab]" becomes
                // [dbo].[My]]Tab], and "Name" becomes [Name].
                parts[i] = "[" + part.Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Assembles a SELECT statement from a JSON description and returns the SQL text as Result.
        /// No connection is opened and nothing is executed.
        /// </summary>
        public Stream queryString(string Parameters)
        {
            Response _Response = new Response();

            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }

            SqlConnection Connection = null;
            SqlDataReader Reader = null;
            SqlCommand Command = null;

            try
            {
                string CONN = "";

                List<object> Result = new List<object>();

                Dictionary<string, object> Record = null;

                //query string
                string dbName = "", tableName = "", groupBy = "", top = "", dateFormat = "";
                ArrayList returnFields = new ArrayList();
                ArrayList queryFields = new ArrayList();
                ArrayList havingFields = new ArrayList();
                ArrayList filters = new ArrayList();
                ArrayList orderBy = new ArrayList();
                bool distinct = false;
                bool selectAll = false;
                bool unifiedName = false;


                // Each key has a default, so absent entries give empty lists, empty strings or
                // false.
                Dictionary<string, object> jsonParams = Utils.parseObject(Parameters);
                dbName = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "dbName", "").ToString();


                tableName = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "tableName", "").ToString();
                // The casts require the parsed JSON to hold arrays as ArrayList and flags as bool;
                // any other type throws InvalidCastException, which the catch handles.
                returnFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "returnFields", new ArrayList());
                queryFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "queryFields", new ArrayList());
                havingFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "havingFields", new ArrayList());
                filters = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "filters", new ArrayList());
                groupBy = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "groupBy", "").ToString();
                top = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "top", "").ToString();
                orderBy = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "orderBy", new ArrayList());
                // The flags are cast straight to bool, so a string such as "true" in the JSON
                // fails the cast.
                distinct = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "distinct", false);
                selectAll = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "selectAll", false);
                unifiedName = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "unifiedName", false);
                dateFormat = WCF.Service.jsonObj.jsonObj.getString(jsonParams, "dateFormat", "dd/MM/yyyy");


                string queryString, db = dbName;
                CONN = GreetingService.CONN_MAIN;



                queryString = "SELECT ";

                if (distinct)
                    queryString += " DISTINCT ";

                // The top text is inserted as given after SELECT. For example, "TOP 10" gives
                // "SELECT  TOP 10".
                if (top != "")
                    queryString += " " + top;


                // Each returnFields entry is a dictionary with fieldName and optional fieldIsNull,
                // fieldAlias and userRight.
                if (!selectAll)
                {
                    for (int colIndex = 0; colIndex < returnFields.Count; colIndex++)
                    {
                        Dictionary<string, object> _Column = (Dictionary<string, object>)returnFields[colIndex];


                        // An entry carrying userRight is included only when checkUserRight passes
                        // for the user behind the current token with the PRICES right; entries
                        // without userRight are always included.
                        if (!_Column.ContainsKey("userRight") || (_Column.ContainsKey("userRight") &&
                            checkUserRight(authentication.GetUserByToken().ToString(), jsonObj.jsonObj.getString(_Column, "userRight", ""), GreetingService.DBRights.PRICES)))
                        {

                            if (_Column.ContainsKey("fieldIsNull"))
                            {
                                // An empty fieldIsNull becomes '' so ISNULL has a literal. For
                                // example, {"fieldName":"Price","fieldIsNull":"0"} gives
                                // "ISNULL(Price,0) AS Price".
                                string strIsNull = _Column["fieldIsNull"].ToString();
                                if (strIsNull == "")
                                    strIsNull = "''";
                                queryString += "ISNULL(" + _Column["fieldName"].ToString() + "," + strIsNull + ")";
                            }
                            else
                            {
                                queryString += _Column["fieldName"].ToString();
                            }

                            // Without a non-empty alias, fieldName itself is used as the alias, so
                            // the output column keeps the source name.
                            if (_Column.ContainsKey("fieldAlias") && _Column["fieldAlias"].ToString() != "")
                            {
                                queryString += " AS " + _Column["fieldAlias"].ToString();
                            }
                            else
                            {
                                queryString += " AS " + _Column["fieldName"].ToString();
                            }
                            queryString += ", ";

                        }
                        else
                        {
                            // The excluded flag is written into the request's own column
                            // dictionary.
                            _Column["excluded"] = true;
                        }

                    }
                    // Cutting at the last comma removes the trailing ", ". If no column was added,
                    // there is no comma, LastIndexOf returns -1 and Substring throws.
                    queryString = queryString.Substring(0, queryString.LastIndexOf(','));
                }
                else
                {
                    queryString += "*";
                }


                // tableName is appended as given, so it may carry a schema, joins or an alias.
                queryString += " FROM " + tableName;

                // WHERE is added when either list is non-empty, but only queryFields entries are
                // written after it.
                if (queryFields.Count > 0 || filters.Count > 0)
                    queryString += " WHERE";

                // Each entry needs appendAs, fieldName, fieldOperator and fieldValue, and a
                // missing key throws KeyNotFoundException. appendAs joins conditions: for example,
                // entries ("", Code, =, 'A1') and (AND, Qty, >, 5) give " WHERE  Code = 'A1' AND
                // Qty > 5".
                for (int i = 0; i < queryFields.Count; i++)
                {
                    Dictionary<string, object> column = (Dictionary<string, object>)queryFields[i];

                    bool inLine = false;
                    // A missing inLine key or an unparsable value is swallowed, leaving inLine
                    // false.
                    try
                    {
                        inLine = Utils.getBool(column["inLine"].ToString());
                    }
                    catch (Exception)
                    {

                    }

                    if (inLine)
                    {
                        // The in-line form puts no space between operator and value. For example,
                        // fieldOperator "IN" with fieldValue "(1,2)" gives "Code IN(1,2)".
                        queryString += " " + column["appendAs"].ToString() + " " + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + column["fieldValue"].ToString();
                    }
                    else
                    {
                        // A value recognized by Utils.isDate compares the column cast to DateTime
                        // against the text produced by Utils.getSQLDate.
                        if (Utils.isDate(column["fieldValue"].ToString()))
                        {

                            queryString += " " + column["appendAs"].ToString() + " CAST(" + column["fieldName"].ToString() + " AS DateTime) " + column["fieldOperator"].ToString() + " " + Utils.getSQLDate(column["fieldValue"].ToString());
                        }
                        else
                        {
                            queryString += " " + column["appendAs"].ToString() + " " + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + " " + column["fieldValue"].ToString();
                        }
                    }
                }

                // The GROUP BY text is appended as given.
                if (groupBy != "")
                    queryString += " GROUP BY " + groupBy;

                if (havingFields.Count > 0)
                    queryString += " HAVING";

                // HAVING entries use the same shape and rules as queryFields.
                for (int i = 0; i < havingFields.Count; i++)
                {
                    Dictionary<string, object> column = (Dictionary<string, object>)havingFields[i];

                    bool inLine = false;
                    try
                    {
                        inLine = Utils.getBool(column["inLine"].ToString());
                    }
                    catch (Exception)
                    {

                    }

                    if (inLine)
                    {
                        queryString += " " + column["appendAs"].ToString() + " " + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + column["fieldValue"].ToString();
                    }
                    else
                    {
                        if (Utils.isDate(column["fieldValue"].ToString()))
                        {

                            queryString += " " + column["appendAs"].ToString() + " CAST(" + column["fieldName"].ToString() + " AS DateTime) " + column["fieldOperator"].ToString() + " " + Utils.getSQLDate(column["fieldValue"].ToString());
                        }
                        else
                        {
                            queryString += " " + column["appendAs"].ToString() + " " + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + " " + column["fieldValue"].ToString();
                        }
                    }
                }

                if (orderBy.Count > 0)
                    queryString += " ORDER BY ";

                // For example, [{"fieldName":"Name","direction":"DESC"},{"fieldName":"ID"}] gives
                // " ORDER BY Name DESC, ID" after the trailing comma is removed.
                for (int i = 0; i < orderBy.Count; i++)
                {
                    Dictionary<string, object> column = (Dictionary<string, object>)orderBy[i];

                    string fieldName = "";
                    fieldName = column["fieldName"].ToString();

                    queryString += fieldName;

                    if (column.ContainsKey("direction"))
                    {
                        queryString += " " + column["direction"].ToString();
                    }
                    queryString += ", ";
                }

                // Runs only when entries exist, so LastIndexOf always finds the comma added in the
                // loop.
                if (orderBy.Count > 0)
                    queryString = queryString.Substring(0, queryString.LastIndexOf(','));


                // Result is the SQL text itself, not rows.
                _Response.Result = queryString;


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-005005", _Response);

            }
            finally
            {
                Utils.disposeSQL(Connection, Command, Reader);
            }

            return Utils.json(_Response);
        }

        /// <summary>
        /// Returns one level of a tree: rows whose FatherField column equals FatherID, optionally
        /// limited to the comma-separated IDs, each with a _children count of rows that point to
        /// it. JSON Parameters use the same description as queryString, but here all columns are
        /// prefixed with the alias t.
        /// </summary>
        public Stream queryTree(string Parameters, string FatherID, string FatherField, string IDs)
        {
            Response _Response = new Response();

            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }

            string CONN = "";

            try
            {
                SqlCommand Command = null;
                SqlDataReader Reader = null;

                List<object> Result = new List<object>();

                Dictionary<string, object> Record = null;

                //query string
                string dbName = "", tableName = "", groupBy = "", top = "", dateFormat = "";
                ArrayList returnFields = new ArrayList();
                ArrayList queryFields = new ArrayList();
                ArrayList havingFields = new ArrayList();
                ArrayList filters = new ArrayList();
                ArrayList orderBy = new ArrayList();
                bool distinct = false;
                bool selectAll = false;
                bool unifiedName = false;


                Dictionary<string, object> jsonParams = Utils.parseObject(Parameters);
                dbName = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "dbName", "").ToString();


                tableName = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "tableName", "").ToString();
                returnFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "returnFields", new ArrayList());
                queryFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "queryFields", new ArrayList());
                havingFields = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "havingFields", new ArrayList());
                filters = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "filters", new ArrayList());
                groupBy = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "groupBy", "").ToString();
                top = WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "top", "").ToString();
                orderBy = (ArrayList)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "orderBy", new ArrayList());
                distinct = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "distinct", false);
                selectAll = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "selectAll", false);
                unifiedName = (bool)WCF.Service.jsonObj.jsonObj.getValue(jsonParams, "unifiedName", false);
                dateFormat = WCF.Service.jsonObj.jsonObj.getString(jsonParams, "dateFormat", "dd/MM/yyyy");

                string queryString, db = dbName;
                CONN = GreetingService.CONN_MAIN;

                using (SqlConnection Connection = Utils.getConnection(CONN))
                {
                    Command = new SqlCommand();
                    // The grouped form counts children with COUNT over a join, so every selected
                    // column must appear in GROUP BY; this string collects t.fieldName for each
                    // included column.
                    string groupByClosure = " GROUP BY ";
                    queryString = "SELECT ";

                    if (distinct)
                        queryString += " DISTINCT ";

                    if (top != "")
                        queryString += " " + top;


                    // Column handling matches queryString, except that each name is prefixed with
                    // t. and is also added to the GROUP BY list.
                    if (!selectAll)
                    {
                        for (int colIndex = 0; colIndex < returnFields.Count; colIndex++)
                        {
                            Dictionary<string, object> _Column = (Dictionary<string, object>)returnFields[colIndex];

                            if (!_Column.ContainsKey("userRight") || (_Column.ContainsKey("userRight") && checkUserRight(authentication.GetUserByToken().ToString(), jsonObj.jsonObj.getString(_Column, "userRight"), GreetingService.DBRights.PRICES)))
                            {
                                if (_Column.ContainsKey("fieldIsNull"))
                                {
                                    string strIsNull = _Column["fieldIsNull"].ToString();
                                    if (strIsNull == "")
                                        strIsNull = "''";
                                    queryString += "ISNULL(t." + _Column["fieldName"].ToString() + "," + strIsNull + ")";
                                }
                                else
                                {
                                    queryString += "t." + _Column["fieldName"].ToString();
                                }

                                if (_Column.ContainsKey("fieldAlias") && _Column["fieldAlias"].ToString() != "")
                                {
                                    queryString += " AS " + _Column["fieldAlias"].ToString();
                                }
                                else
                                {
                                    queryString += " AS " + _Column["fieldName"].ToString();
                                }
                                queryString += ", ";
                                // Grouping uses the raw column even when ISNULL wraps it in the
                                // select list.
                                groupByClosure += "t." + _Column["fieldName"].ToString() + ",";

                            }
                            else
                            {
                                _Column["excluded"] = true;
                            }

                        }
                        // With no included column, both LastIndexOf calls return -1 and Substring
                        // throws.
                        queryString = queryString.Substring(0, queryString.LastIndexOf(','));
                        groupByClosure = groupByClosure.Substring(0, groupByClosure.LastIndexOf(','));
                    }
                    else
                    {
                        // selectAll uses no GROUP BY, so the child count below comes from a
                        // correlated subquery instead of a join aggregate.
                        queryString += "t.*";
                        groupByClosure = "";
                    }

                    // Grouped form, for example table Nodes with FatherField ParentID:
                    // "COUNT(t2.ID) AS _children FROM Nodes t LEFT OUTER JOIN Nodes t2 ON t.ID =
                    // t2.ParentID". The outer join keeps leaf rows, and COUNT ignores the NULL
                    // t2.ID, giving them 0. Both forms need an ID column.
                    queryString += selectAll ? ", (SELECT COUNT(t2.ID) FROM " + tableName + " t2 WHERE t2." + FatherField + " = t.ID) AS _children" : ", COUNT(t2.ID) AS _children";

                    queryString += " FROM " + tableName;

                    // The join is added only in the grouped form; the selectAll form counts in its
                    // subquery instead.
                    queryString += " t" + (selectAll ? "" : " LEFT OUTER JOIN " + tableName + " t2 ON t.ID = t2." + FatherField);

                    // WHERE is always written because the parent filter is always appended below.
                    queryString += " WHERE ";

                    // Non-inline values are bound as @val0, @val1 and so on, numbered by list
                    // position, so names stay unique. In-line values are still concatenated as
                    // text.
                    for (int i = 0; i < queryFields.Count; i++)
                    {
                        Dictionary<string, object> column = (Dictionary<string, object>)queryFields[i];

                        bool inLine = false;
                        try
                        {
                            inLine = Utils.getBool(column["inLine"].ToString());
                        }
                        catch (Exception)
                        {

                        }

                        if (inLine)
                        {
                            queryString += " " + column["appendAs"].ToString() + " t." + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + column["fieldValue"].ToString();
                        }
                        else
                        {
                            if (Utils.isDate(column["fieldValue"].ToString()))
                            {
                                // Date comparisons cast the column to Date, so any time part of
                                // the column is ignored.
                                queryString += " " + column["appendAs"].ToString() + " CAST(t." + column["fieldName"].ToString() + " AS Date) " + column["fieldOperator"].ToString() + " @val" + i;
                                Command.Parameters.Add(new SqlParameter("@val" + i, Utils.getSQLDate(column["fieldValue"].ToString())));
                            }
                            else
                            {
                                queryString += " " + column["appendAs"].ToString() + " t." + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + " @val" + i;
                                Command.Parameters.Add(new SqlParameter("@val" + i, column["fieldValue"].ToString()));
                            }
                        }
                    }

                    // The parent filter is ANDed after the queryFields conditions; the first
                    // entry's appendAs sits directly after WHERE.
                    if (queryFields.Count > 0)
                        queryString += " AND ";

                    // The parent filter is the one condition present in every query.
                    queryString += "t." + FatherField + " = @FatherID";
                    Command.Parameters.Add(new SqlParameter("@FatherID", FatherID));

                    // For example, IDs "5, 7" add "and t.ID in (@id0,@id1)" with trimmed values
                    // "5" and "7".
                    if (!String.IsNullOrEmpty(IDs))
                    {
                        string[] idList = IDs.Split(',');
                        string idParams = "";
                        for (int j = 0; j < idList.Length; j++)
                        {
                            idParams += (j > 0 ? "," : "") + "@id" + j;
                            Command.Parameters.Add(new SqlParameter("@id" + j, idList[j].Trim()));
                        }
                        queryString += " and t.ID in (" + idParams + ")";
                    }
                    // For selectAll, groupByClosure is empty, so only spaces are added.
                    queryString += " " + groupByClosure + " ";

                    if (havingFields.Count > 0)
                        queryString += " HAVING";

                    // HAVING parameters use the @hval prefix because this loop also numbers from
                    // 0, and @valN names from the WHERE loop are already taken.
                    for (int i = 0; i < havingFields.Count; i++)
                    {
                        Dictionary<string, object> column = (Dictionary<string, object>)havingFields[i];

                        bool inLine = false;
                        try
                        {
                            inLine = Utils.getBool(column["inLine"].ToString());
                        }
                        catch (Exception)
                        {

                        }

                        if (inLine)
                        {
                            queryString += " " + column["appendAs"].ToString() + " t." + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + column["fieldValue"].ToString();
                        }
                        else
                        {
                            if (Utils.isDate(column["fieldValue"].ToString()))
                            {
                                queryString += " " + column["appendAs"].ToString() + " CAST(t." + column["fieldName"].ToString() + " AS Date) " + column["fieldOperator"].ToString() + " @hval" + i;
                                Command.Parameters.Add(new SqlParameter("@hval" + i, Utils.getSQLDate(column["fieldValue"].ToString())));
                            }
                            else
                            {
                                queryString += " " + column["appendAs"].ToString() + " t." + column["fieldName"].ToString() + " " + column["fieldOperator"].ToString() + " @hval" + i;
                                Command.Parameters.Add(new SqlParameter("@hval" + i, column["fieldValue"].ToString()));
                            }
                        }
                    }

                    if (orderBy.Count > 0)
                        queryString += " ORDER BY ";

                    // ORDER BY entries follow queryString's format, with fieldName prefixed by t.
                    for (int i = 0; i < orderBy.Count; i++)
                    {
                        Dictionary<string, object> column = (Dictionary<string, object>)orderBy[i];

                        string fieldName = "";
                        fieldName = "t." + column["fieldName"].ToString();

                        queryString += fieldName;

                        if (column.ContainsKey("direction"))
                        {
                            queryString += " " + column["direction"].ToString();
                        }
                        queryString += ", ";
                    }

                    if (orderBy.Count > 0)
                        queryString = queryString.Substring(0, queryString.LastIndexOf(','));

                    // The complete SQL text is written to the error log on every call, before
                    // execution.
                    Utils.writeToErrorLog(queryString);

                    // The connection opens only after the SQL is built, so errors during building
                    // never open it.
                    Command.Connection = Connection;
                    Command.CommandText = queryString;
                    Connection.Open();
                    Reader = Command.ExecuteReader();

                    // In the grouped form, values are read back through returnFields, skipping
                    // entries marked excluded earlier in this call, by alias when one is present
                    // and otherwise by fieldName.
                    while (Reader.Read())
                    {
                        Record = new Dictionary<string, object>();

                        if (!selectAll)
                        {
                            for (int iter = 0; iter < returnFields.Count; iter++)
                            {
                                Dictionary<string, object> column = (Dictionary<string, object>)returnFields[iter];

                                // Entries without an excluded key are read, while those the rights
                                // check dropped are skipped.
                                if (!jsonObj.jsonObj.getBool(column, "excluded"))
                                {
                                    if (column.ContainsKey("fieldAlias") && column["fieldAlias"].ToString() != "")
                                    {
                                        object obj = Reader[column["fieldAlias"].ToString()];

                                        // DateTime values are turned into strings with dateFormat,
                                        // which defaults to dd/MM/yyyy, via Utils.getActualDate;
                                        // other values, including DBNull, are stored unchanged.
                                        if (obj.GetType() == DateTime.Now.GetType())
                                        {
                                            Record[column["fieldAlias"].ToString()] = Utils.getActualDate(obj.ToString()).ToString(dateFormat);
                                        }
                                        else
                                        {
                                            Record[column["fieldAlias"].ToString()] = obj;
                                        }
                                    }
                                    else
                                    {
                                        object obj = Reader[column["fieldName"].ToString()];

                                        if (obj.GetType() == DateTime.Now.GetType())
                                        {
                                            Record[column["fieldName"].ToString()] = Utils.getActualDate(obj.ToString()).ToString(dateFormat);
                                        }
                                        else
                                        {
                                            Record[column["fieldName"].ToString()] = obj;
                                        }



                                    }

                                }
                            }
                        }
                        else
                        {
                            // selectAll copies every column the reader returns, including the
                            // _children subquery column, which is overwritten below.
                            for (int iter = 0; iter < Reader.FieldCount; iter++)
                            {
                                if (Reader.GetValue(iter).GetType() == DateTime.Now.GetType())
                                {
                                    if (unifiedName)
                                    {
                                        // unifiedName uppercases the first letter and lowercases
                                        // the rest. For example, PARENT_ID becomes Parent_id and
                                        // fatherID becomes Fatherid.
                                        Record[Reader.GetName(iter).ToCharArray()[0].ToString().ToUpper() + Reader.GetName(iter).Substring(1).ToLower()] = Utils.getActualDate(Reader.GetValue(iter).ToString()).ToString(dateFormat);
                                    }
                                    else
                                    {
                                        Record[Reader.GetName(iter)] = Utils.getActualDate(Reader.GetValue(iter).ToString()).ToString(dateFormat);
                                    }
                                }
                                else
                                {
                                    if (unifiedName)
                                    {
                                        Record[Reader.GetName(iter).ToCharArray()[0].ToString().ToUpper() + Reader.GetName(iter).Substring(1).ToLower()] = Reader.GetValue(iter);
                                    }
                                    else
                                    {
                                        Record[Reader.GetName(iter)] = Reader.GetValue(iter);
                                    }
                                }
                            }
                        }

                        // _children is always set from getInt, so it is an int value in every
                        // mode.
                        Record["_children"] = jsonObj.jsonObj.getInt(Reader, "_children");
                        Result.Add(Record);
                    }

                    Reader.Close();
                    Connection.Close();
                }
                // An empty list is returned when no child rows match.
                _Response.Result = Result;


            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "1-gen-005050", _Response);

            }

            return Utils.json(_Response);
        }
        /// <summary>
        /// Reads every row of Template1 and maps a fixed set of columns, adding a GenderName label;
        /// Result is the list of row dictionaries.
        /// </summary>
        public Stream web_getTemplate1()
        {
            Response _Response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }

            List<object> _Recordss = new List<object>();
            Dictionary<string, object> _Records = null;
            SqlDataReader _Reader = null;
            SqlCommand _Command = null;
            SqlConnection _Connection = null;

            try
            {
                using (_Connection = Utils.getConnection(GreetingService.CONN_MAIN))
                {

                    _Connection.Open();

                    string DateNullValue = "";


                    _Command = new SqlCommand("SELECT * FROM Template1", _Connection);

                    _Reader = _Command.ExecuteReader();

                    while (_Reader.Read())
                    {
                        _Records = new Dictionary<string, object>();
                        DateNullValue = "";
                        // ID goes through ToString and int.Parse, so a NULL or non-integer ID
                        // throws and the whole call returns an error.
                        _Records["ID"] = int.Parse(_Reader["ID"].ToString());
                        _Records["Code"] = jsonObj.jsonObj.getString(_Reader, "Code");
                        _Records["Name"] = jsonObj.jsonObj.getString(_Reader, "Name");
                        // Date stays empty when the column is empty or when getAppDate returns the
                        // fixed placeholder date string compared here; otherwise it holds
                        // getAppDate's formatted text.
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(_Reader, "Date")))
                            if (Utils.getAppDate(jsonObj.jsonObj.getString(_Reader, "Date")) != "01/01/1900")
                            {
                                DateNullValue = Utils.getAppDate(jsonObj.jsonObj.getString(_Reader, "Date"));
                            }
                        _Records["Date"] = DateNullValue;
                        _Records["Email"] = jsonObj.jsonObj.getString(_Reader, "Email");
                        // The Gender code maps to a label: 1 gives Male, 2 gives Female, and any
                        // other value gives an empty string.
                        _Records["Gender"] = jsonObj.jsonObj.getInt(_Reader, "Gender");

                        if (jsonObj.jsonObj.getInt(_Reader, "Gender") == 1)
                        {
                            _Records["GenderName"] = "Male";
                        }
                        else if (jsonObj.jsonObj.getInt(_Reader, "Gender") == 2)
                        {
                            _Records["GenderName"] = "Female";
                        }
                        else
                        {
                            _Records["GenderName"] = "";
                        }
                        // DBNull.ToString returns an empty string, so NULL Notes become "".
                        _Records["Notes"] = _Reader["Notes"].ToString();
                        _Recordss.Add(_Records);
                    }
                }
                // Assigned after the using block, so a failure in any row leaves Result unset and
                // the catch fills the error.
                _Response.Result = _Recordss;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-005001", _Response);
            }
            finally
            {
                Utils.disposeSQL(_Connection, _Command, _Reader);
            }

            return Utils.json(_Response);
        }
        /// <summary>
        /// Runs the Get_Master_Details stored procedure for one master and maps each detail row;
        /// the date column fldDate is returned under the key Date.
        /// </summary>
        public Stream web_getMasterDetails(string MasterID)
        {
            Response _Response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }


            SqlDataReader _Reader = null;
            SqlConnection Connection = null;
            SqlCommand Command = null;
            List<object> Result = new List<object>();
            Dictionary<string, object> Record = null;


            try
            {
                using (Connection = Utils.getConnection(GreetingService.CONN_MAIN))
                {

                    Connection.Open();

                    string DateNullValue = "";


                    // CommandType.StoredProcedure makes the text a procedure name and sends the
                    // parameters to it by name.
                    Command = new SqlCommand("Get_Master_Details", Connection);
                    Command.CommandType = CommandType.StoredProcedure;
                    // MasterID must parse as an int; a null or non-numeric value throws before the
                    // query runs and yields an error response.
                    Command.Parameters.Add(new SqlParameter("@MasterID", int.Parse(MasterID.ToString())));
                    Command.Parameters.Add(new SqlParameter("@Separator", "-"));

                    _Reader = Command.ExecuteReader();

                    while (_Reader.Read())
                    {
                        Record = new Dictionary<string, object>();
                        DateNullValue = "";
                        Record["ID"] = int.Parse(_Reader["ID"].ToString());
                        Record["ItemName"] = jsonObj.jsonObj.getString(_Reader, "ItemName");
                        // Qty, UnitPrice and Total are all read as returned by the procedure;
                        // Total is not computed here.
                        Record["Qty"] = jsonObj.jsonObj.getFloat(_Reader, "Qty");
                        Record["UnitPrice"] = jsonObj.jsonObj.getFloat(_Reader, "UnitPrice");
                        Record["Total"] = jsonObj.jsonObj.getFloat(_Reader, "Total");
                        // Unlike the other readers, this one formats the date with
                        // Utils.getSQLDate rather than getAppDate, and the placeholder check
                        // compares against that output.
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(_Reader, "fldDate")))
                            if (Utils.getSQLDate(jsonObj.jsonObj.getString(_Reader, "fldDate")) != "01/01/1900")
                            {
                                DateNullValue = Utils.getSQLDate(jsonObj.jsonObj.getString(_Reader, "fldDate"));
                            }
                        Record["Date"] = DateNullValue;
                        Record["Notes"] = _Reader["Notes"].ToString();
                        // ItemID is parsed like ID, so NULL or non-integer values throw.
                        Record["ItemID"] = int.Parse(_Reader["ItemID"].ToString());

                        Result.Add(Record);
                    }

                    _Reader.Close();
                    Connection.Close();
                }
                _Response.Result = Result;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-015001", _Response);
            }
            finally
            {
                Utils.disposeSQL(Connection, Command, _Reader);
            }

            return Utils.json(_Response);


        }
        /// <summary>
        /// Reads every row of the VwMaster view into dictionaries, with the same date handling as
        /// web_getTemplate1 but applied to the fldDate column.
        /// </summary>
        public Stream web_getTemplate3()
        {
            Response _Response = new Response();
            if (!authentication.AuthenticateUser())
            {
                Utils.handleSessionError(_Response);
                return Utils.json(_Response);
            }

            List<object> _Recordss = new List<object>();
            Dictionary<string, object> _Records = null;
            SqlDataReader _Reader = null;
            SqlCommand _Command = null;
            SqlConnection _Connection = null;

            try
            {
                using (_Connection = Utils.getConnection(GreetingService.CONN_MAIN))
                {

                    _Connection.Open();

                    string DateNullValue = "";


                    // Selects all columns, but only the ones named below are copied into each row
                    // dictionary.
                    _Command = new SqlCommand("SELECT * FROM VwMaster", _Connection);

                    _Reader = _Command.ExecuteReader();

                    while (_Reader.Read())
                    {
                        _Records = new Dictionary<string, object>();
                        DateNullValue = "";
                        _Records["ID"] = int.Parse(_Reader["ID"].ToString());
                        _Records["Code"] = jsonObj.jsonObj.getString(_Reader, "Code");
                        _Records["Name"] = jsonObj.jsonObj.getString(_Reader, "Name");
                        // fldDate is returned under the key Date, empty when missing or equal to
                        // the placeholder date string.
                        if (!string.IsNullOrEmpty(jsonObj.jsonObj.getString(_Reader, "fldDate")))
                            if (Utils.getAppDate(jsonObj.jsonObj.getString(_Reader, "fldDate")) != "01/01/1900")
                            {
                                DateNullValue = Utils.getAppDate(jsonObj.jsonObj.getString(_Reader, "fldDate"));
                            }
                        _Records["Date"] = DateNullValue;
                        _Records["Notes"] = _Reader["Notes"].ToString();
                        _Records["Agent"] = _Reader["Agent"].ToString();
                        // CountryID and CountryName are copied as the view returns them, and no
                        // lookup happens here.
                        _Records["CountryID"] = jsonObj.jsonObj.getInt(_Reader, "CountryID");
                        _Records["CountryName"] = jsonObj.jsonObj.getString(_Reader, "CountryName");
                        _Recordss.Add(_Records);
                    }
                    _Reader.Close();
                    _Connection.Close();
                }
                _Response.Result = _Recordss;
            }
            catch (Exception ex)
            {
                Utils.handleException(ex, "3-gen-015002", _Response);
            }
            finally
            {
                Utils.disposeSQL(_Connection, _Command, _Reader);
            }

            return Utils.json(_Response);
        }
    }
}
