using System.Collections.Generic;
using System.Text;

namespace Lanralin.Core
{
    /// <summary>
    /// The keys, from the calc down, under which a parameter of the parameters tree is looked up,
    /// and the parameter's id.
    /// </summary>
    public class ParameterPath : List<string>
    {
        public ParameterPath()
        { }

        /// <summary>
        /// Keys given as "key1/key2"; empty parts are dropped, so "" gives no keys.
        /// </summary>
        public ParameterPath(string keysPathString)
        {
            if (string.IsNullOrEmpty(keysPathString))
                return;
            foreach (string k in keysPathString.Split('/'))
            {
                if (!string.IsNullOrEmpty(k))
                    Add(k);
            }
        }

        public string ParamId { get; set; }

        /// <summary>
        /// The keys as an xpath that joins onto "/tree/calc", e.g. "/key[@id='a']/key[@id='b']";
        /// empty with no keys. Ids are lower case, as the tree holds them.
        /// </summary>
        public string KeysString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (string k in this)
                    sb.Append("/key[@id='").Append(k.ToLower()).Append("']");
                return sb.ToString();
            }
        }
    }

    public class ParameterPathes : List<ParameterPath>
    {
    }
}
