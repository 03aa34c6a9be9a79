// Stand-in for the models of the maker's Aliyun log package (RALVAVEX.Log.Aliyun.Models), which is
// not served here: only the members that the library sets.
using System.Collections.Generic;

namespace RALVAVEX.Log.Aliyun.Models
{
    /// <summary>
    /// Where the log entries go.
    /// </summary>
    public class ConnectionModel
    {
        public string EndPoint { get; set; }
        public string Project { get; set; }
        public string LogStoreName { get; set; }
        public bool UseSerilog { get; set; }
    }

    /// <summary>
    /// The fields of one log entry.
    /// </summary>
    public class BaseAliyunLogModel
    {
        public string BodyText { get; set; }
        public long ExecuteTime { get; set; }
        public string Method { get; set; }
        public string Ip { get; set; }
        public string MachineName { get; set; }
        public string Uri { get; set; }
        public string AppName { get; set; }
        public Dictionary<string, string> Content { get; set; }
    }

    /// <summary>
    /// An entry for a call that threw.
    /// </summary>
    public class ExceptionModel : BaseAliyunLogModel
    {
    }

    /// <summary>
    /// An entry for a call.
    /// </summary>
    public class VisitorModel : BaseAliyunLogModel
    {
    }
}
