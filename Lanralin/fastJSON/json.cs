/*
 * Wraps fastJSON's JSON class with one shared settings object, built once in the static
 * constructor and used by stringify and ToJson. ToObject and ToRawObjec pass none of these
 * settings.
 */
namespace fastJSON
{
    public static class json
    {
        /// <summary>
        /// Public and mutable, so a change here affects every later stringify call.
        /// </summary>
        public static JSONParameters settings;
        static json()
        {
            settings = new JSONParameters();
            settings.SerializeNullValues = true;
            settings.EnableAnonymousTypes = true;
            settings.UseEscapedUnicode = false;
            settings.UseUTCDateTime = false;  
            settings.InlineCircularReferences = true;
        }


        public static string stringify(object o)
        {
            return JSON.ToJSON(o, settings);
        }

        public static string ToJson(this object o)
        {
            return stringify(o);
        }

        public static T ToObject<T>(string s)
        {
            return JSON.ToObject<T>(s);
        }

        public static object ToRawObjec(string s)
        {
            return JSON.ToObject(s);
        }

      
    }
}
