namespace Lanralin.Core
{
    /// <summary>
    /// A parameter to add under a key of the parameters tree: its id, its caption and the value its
    /// combo items start with.
    /// </summary>
    public class ParamInfo
    {
        public string Id { get; set; }
        public string Header { get; set; }
        public string Value { get; set; }

        public static ParamInfo GetParamInfo(string id, string header, string value)
        {
            return new ParamInfo { Id = id, Header = header, Value = value };
        }
    }
}
