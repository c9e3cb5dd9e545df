namespace Lanralin.Core
{
    /// <summary>
    /// Finds where each parameter of a list is looked up in a user's parameters tree. An id given
    /// as "key1/key2/param" is looked up under those keys; a plain id under none, so the search in
    /// the tree falls back from the deepest key to the calc itself.
    /// </summary>
    public class ParamsSearch
    {
        public ParamsSearch(ICoreServer core)
        {
        }

        public ParameterPathes GetPathes(string userId, ParamsList plist, Item item)
        {
            ParameterPathes pathes = new ParameterPathes();
            if (plist == null)
                return pathes;
            foreach (string p in plist)
            {
                if (string.IsNullOrEmpty(p))
                    continue;
                int slash = p.LastIndexOf('/');
                ParameterPath path = new ParameterPath(slash < 0 ? null : p.Substring(0, slash));
                path.ParamId = p.Substring(slash + 1);
                pathes.Add(path);
            }
            return pathes;
        }
    }
}
