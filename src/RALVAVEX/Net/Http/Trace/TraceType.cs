namespace RALVAVEX.Net.Http.Trace
{
    /// <summary>
    /// 请求跟踪ID类型
    /// </summary>
    public enum TraceType
    {
        /// <summary>
        /// 当前路径
        /// </summary>
        CurrentUrl,
        /// <summary>
        /// 跟踪ID
        /// </summary>
        TraceID,
        /// <summary>
        /// 本地IP
        /// </summary>
        LocalIpAddress,
        /// <summary>
        /// 机器名称
        /// </summary>
        MachineName,
        /// <summary>
        /// 项目名称
        /// </summary>
        ApplicationName,
        /// <summary>
        /// 请求IP
        /// </summary>
        UserIpAddress,
        /// <summary>
        /// http请求时所使用的方法
        /// </summary>
        HttpMethod
    }
}
