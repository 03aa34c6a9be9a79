namespace RALVAVEX.Net.Http
{
    /// <summary>
    /// http常量
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// 追踪消息ID
        /// </summary>
        public const string RALVAVEXTraceID = "TELTATRA-Trace-Id";
    }
}
