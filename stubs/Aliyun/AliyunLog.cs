// Stand-in for the maker's Aliyun log package (RALVAVEX.Log.Aliyun), which is not served here, for a
// log service that can't be had: only the members that the library calls. Each entry is written
// through Serilog as one event that names the project and the log store, with the model
// destructured (its type and fields), so any Serilog sink receives it.
using System.Threading.Tasks;
using RALVAVEX.Log.Aliyun.Models;

namespace RALVAVEX.Log.Aliyun
{
    /// <summary>
    /// Writes log entries to one log store.
    /// </summary>
    public class AliyunLog
    {
        private readonly ConnectionModel connection;

        private AliyunLog(ConnectionModel connection)
        {
            this.connection = connection;
        }

        public static AliyunLog Create(ConnectionModel connection)
        {
            return new AliyunLog(connection);
        }

        public Task PostAliyunLogAsync(BaseAliyunLogModel logModel, bool isAsync)
        {
            Serilog.Log.Information("Aliyun log {Project}/{LogStoreName}: {@LogModel}", connection.Project, connection.LogStoreName, logModel);
            return Task.CompletedTask;
        }
    }
}
