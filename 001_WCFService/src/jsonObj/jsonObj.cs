/*
 * Extension helpers that read typed values from string-keyed dictionaries, NameValueCollections
 * and SqlDataReader rows, falling back to a caller-supplied default when a key is missing or its
 * value can't be used. Dictionary overloads test ContainsKey, while collection overloads test the
 * indexer for null. Reader overloads route numeric reads through getString, so empty text also
 * falls back. Parse and cast failures are swallowed by empty catch blocks, so a malformed value
 * and an absent key look the same to the caller. extend merges one dictionary into another in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI.WebControls;

namespace WCF.Service.jsonObj
{
    internal static class jsonObj
    {
        //For Dictionary
        public static object getValue(this Dictionary<string, object> dict, string key, object defaultValue = null)
        {
            // Only key presence is checked, so a key stored with a null value returns null rather
            // than defaultValue.
            if (dict.ContainsKey(key))
            {
                return dict[key];
            }
            return defaultValue;
        }
        public static object getValue(this NameValueCollection dict, string key, object defaultValue = null)
        {
            // The NameValueCollection indexer returns null for a missing key, and a key added
            // several times returns its values comma-joined, e.g. "1,2".
            if (dict[key] != null)
            {
                return dict[key];
            }
            return defaultValue;
        }

        public static string getString(this Dictionary<string, object> dict, string key, string defaultValue = "")
        {
            // The extra null test means a key stored with a null value also yields defaultValue.
            if (dict.ContainsKey(key) && dict[key] != null)
            {
                return dict[key].ToString();
            }
            return defaultValue;
        }
        public static string getString(this NameValueCollection dict, string key, string defaultValue = "")
        {
            if (dict[key] != null)
            {
                return dict[key].ToString();
            }
            return defaultValue;
        }

        public static int getInt(this Dictionary<string, object> dict, string key, int defaultValue = 0)
        {
            try
            {
                // A stored null throws on ToString, which is caught and yields defaultValue.
                // int.Parse also rejects "12.5" or "", giving defaultValue in those cases too.
                if (dict.ContainsKey(key))
                {
                    return int.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        public static int getInt(this NameValueCollection dict, string key, int defaultValue = 0)
        {
            try
            {
                if (dict[key] != null)
                {
                    return int.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }

        public static float getFloat(this Dictionary<string, object> dict, string key, float defaultValue = 0)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    // Parsing follows the current thread culture, so the decimal separator it
                    // accepts depends on the server's culture settings.
                    return float.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        public static float getFloat(this NameValueCollection dict, string key, float defaultValue = 0)
        {
            try
            {
                if (dict[key] != null)
                {
                    return float.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }

        public static double getDouble(this Dictionary<string, object> dict, string key, double defaultValue = 0)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    return double.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        public static double getDouble(this NameValueCollection dict, string key, double defaultValue = 0)
        {
            try
            {
                if (dict[key] != null)
                {
                    return double.Parse(dict[key].ToString());
                }
            }
            catch (Exception) { }
            return defaultValue;
        }

        public static bool getBool(this Dictionary<string, object> dict, string key, bool defaultValue = false)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    // The match is case-insensitive, so "TRUE" or "Yes" gives true. Any other
                    // present value, such as "no", "0" or "on", returns false rather than
                    // defaultValue.
                    string str = dict[key].ToString().ToLower();
                    return str == "1" || str == "true" || str == "yes";
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        public static bool getBool(this NameValueCollection dict, string key, bool defaultValue = false)
        {
            try
            {
                if (dict[key] != null)
                {
                    string str = dict[key].ToString().ToLower();
                    return str == "1" || str == "true" || str == "yes";
                }
            }
            catch (Exception) { }
            return defaultValue;
        }


        // object for dictionary but must be cast to list as returned object
        public static List<object> getList(this Dictionary<string, object> dict, string key, List<object> defaultValue = null)
        {
            try
            {
                if (dict.ContainsKey(key))
                {
                    // The stored object must already be a List<object>; any other type throws
                    // InvalidCastException, which is caught and yields defaultValue.
                    return (List<object>)dict[key];
                }
            }
            catch (Exception) { }
            return defaultValue;
        }
        public static List<object> getList(this NameValueCollection dict, string key, List<object> defaultValue = null)
        {
            try
            {
                if (dict[key] != null)
                {
                    return (List<object>)(object)dict[key];
                }
            }
            catch (Exception) { }
            return defaultValue;
        }

        //For SqlDataReader
        public static string getString(this SqlDataReader reader, string key, string defaultValue = "")
        {
            string val = defaultValue;
            try
            {
                // An unknown column makes the indexer throw IndexOutOfRangeException, which is
                // caught. A database NULL arrives as DBNull rather than null, so it passes this
                // test, and its ToString gives "", which is mapped back to defaultValue below.
                if (reader[key] != null)
                {
                    val = reader[key].ToString();
                    if (string.IsNullOrEmpty(val))
                    {
                        val = defaultValue;
                    }
                }
            }
            catch (Exception) { }
            return val;
        }
        public static int getInt(this SqlDataReader reader, string key, int defaultValue = 0)
        {
            int val = defaultValue;
            // A missing or empty column yields defaultValue's own text, which parses back to
            // defaultValue. TryParse sets val to 0 when parsing fails, so with default 5 a column
            // holding "abc" returns 0.
            int.TryParse(getString(reader, key, defaultValue.ToString()), out val);
            return val;
        }
        public static float getFloat(this SqlDataReader reader, string key, float defaultValue = 0)
        {
            float val = defaultValue;
            // Takes the same path as getInt, with defaultValue round-tripped through its
            // current-culture text.
            float.TryParse(getString(reader, key, defaultValue.ToString()), out val);

            return val;
        }

        public static double getDouble(this SqlDataReader reader, string key, double defaultValue = 0)
        {
            double val = defaultValue;
            double.TryParse(getString(reader, key, defaultValue.ToString()), out val);

            return val;
        }
        public static bool getBool(this SqlDataReader reader, string key, bool defaultValue = false)
        {
            bool val = defaultValue;
            try
            {
                if (reader[key] != null)
                {
                    // A SQL bit column reads as "True" or "False", which ToLower matches. A
                    // database NULL becomes "" and so returns false, while only a missing column
                    // (caught exception) keeps defaultValue.
                    string str = reader[key].ToString().ToLower();
                    if (str == "1" || str == "true" || str == "yes")
                    {
                        val = true;
                    }
                    else
                    {
                        val = false;
                    }
                }
            }
            catch (Exception) { }

            return val;
        }

        public static Dictionary<string, object> extend(this Dictionary<string, object> source, Dictionary<string, object> target)
        {
            // Copies each target entry into source, overwriting keys already there, and leaves
            // target unchanged. Source is changed and returned: {a:1,b:2} extended with {b:3}
            // becomes {a:1,b:3}.
            foreach (var key in target.Keys)
            {
                source[key] = target[key];
            }
            return source;
        }

    }
}
