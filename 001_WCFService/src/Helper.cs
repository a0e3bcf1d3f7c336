/*
 * Wraps JavaScriptSerializer in four static generic helpers that turn an object or list into a
 * JSON string and back again; each builds a fresh serializer per call, so calls share no state.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Web.Script.Serialization;



namespace WCF.Service
{
    public static class Helper
    {
        public static string AsJsonList<T>(List<T> tt)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(tt);
        }
        public static string AsJson<T>(T t)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(t);
        }
        /// <summary>
        /// The text must be a JSON array whose items fit T, or deserialization throws.
        /// </summary>
        public static List<T> AsObjectList<T>(string tt)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<List<T>>(tt);
        }
        public static T AsObject<T>(string t)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(t);
        }

    }
}
