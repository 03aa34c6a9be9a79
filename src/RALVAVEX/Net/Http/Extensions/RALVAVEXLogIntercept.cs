/*
 * Wraps IHttpClient calls made through the AspectCore proxy, timing each call and posting a record
 * to an Aliyun log store. Invoke gathers trace fields, runs the target through RunAndGetReturn and
 * adds status details from the returned RALVAVEXHttpResponse or from the exception. In finally, a
 * configured level decides whether to post an ExceptionModel, a VisitorModel or nothing. The log
 * client is created on first use from three settings and shared by every interceptor instance.
 * Exceptions from the call are rethrown; exceptions from logging only go to Serilog.
 */
using AspectCore.DynamicProxy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using RestSharp;

namespace RALVAVEX.Net.Http.Extensions
{
    internal class RALVAVEXLogIntercept : AbstractInterceptorAttribute
    {
        private static Log.Aliyun.AliyunLog _aliyunLog;
        /// <summary>
        /// Created on first use without a lock. Once a client exists, the three settings are not
        /// read again.
        /// </summary>
        private static Log.Aliyun.AliyunLog AliyunLog { 
            get 
            {
                if (_aliyunLog != null)
                {
                    return _aliyunLog;
                }
                _aliyunLog = Log.Aliyun.AliyunLog.Create(new Log.Aliyun.Models.ConnectionModel
                {
                    EndPoint = Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "AliyunLog:EndPoint", null),
                    Project = Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "AliyunLog:Project", null),
                    LogStoreName = Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "AliyunLog:NetHttpLogStoreName", null),
                    UseSerilog=true
                });
                return _aliyunLog;
            }
        }


    /// <summary>
    /// Invoke
    /// </summary>
    /// <param name="context">上下文</param>
    /// <param name="next">下一个任务</param>
    /// <returns></returns>
    public override async Task Invoke(AspectContext context, AspectDelegate next)
        {
            object result = null;
            #region 参数校验
            // Every shown IHttpClient method takes url first, so the first parameter is logged as
            // ToUrl. A method with no parameters logs the placeholder instead.
            var toUrl = context.Parameters.Any() ? context.Parameters[0] : "无参数";
            //前置
            
            var dicInfo = new Dictionary<string, string>
            {
                { "AssemblyName",Trace.TraceDataHelper.GetStackTraceModelInfo(context.ServiceMethod.Name) },
                { "AssemblyVersion",Trace.TraceDataHelper.GetStackTraceModelInfo(context.ServiceMethod.Name,2)},
                { "RALVAVEXTraceID",RALVAVEXHttp.GetTraceData(Trace.TraceType.TraceID)},
                { "DateTime",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},
                { "LocalIpAddress",RALVAVEXHttp.GetTraceData(Trace.TraceType.LocalIpAddress)},
                { "HttpMethod",RALVAVEXHttp.GetTraceData(Trace.TraceType.HttpMethod)},
                { "ToUrl",toUrl.ToString()}
            };
            #endregion

            // Timing starts after the trace fields are gathered, so ExecuteTime covers mainly the
            // call itself.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool isException = false;
            try
            {
                result = await RunAndGetReturn(context, next);
                if(result is RALVAVEXHttpResponse response)
                {
                    // By operator precedence, the message tests count only when ErrorException is
                    // set, while ResponseStatus TimedOut counts on its own. For example, a
                    // response with ResponseStatus TimedOut and StatusCode 0 is logged as 408 and
                    // TimedOut, with its ErrorMessage.
                    if(response.ErrorException!=null && (response.ErrorMessage=="The operation has timed out." || response.ErrorMessage.Contains("超时")) || response.ResponseStatus== ResponseStatus.TimedOut)
                    {
                        dicInfo["StatusCode"] = ((int)HttpStatusCode.RequestTimeout).ToString();
                        dicInfo["ResponseStatus"] = ResponseStatus.TimedOut.ToString();
                        dicInfo["ErrorMessage"] = response.ErrorMessage;
                    }
                    else
                    {
                        // Responses that did not time out, including HTTP error statuses returned
                        // without an exception, record their real status code and response status.
                        dicInfo["StatusCode"] = ((int)response.StatusCode).ToString();
                        dicInfo["ResponseStatus"] = response.ResponseStatus.ToString();
                    }
                }
                
            }
            catch(Exception ex)
            {
                // result is non-null here only when the exception arose after the call returned,
                // such as while reading the response above. A failure inside the call leaves
                // result null, and only the message is recorded.
                if(result is RALVAVEXHttpResponse rsp)
                {
                    dicInfo["StatusCode"] = ((int)rsp.StatusCode).ToString();
                    dicInfo["ResponseStatus"] = rsp.ResponseStatus.ToString();
                    dicInfo["Content"] = rsp.Content;
                }
                isException = true;
                dicInfo["ErrorMessage"] = ex.Message;
                // Rethrows with the original stack; the finally block below still posts the log
                // before the exception leaves.
                throw;
                
            }
            finally
            {
                stopwatch.Stop();
                
                
                #region 记录日志
                // The level is read on every call, and an unparsable value leaves 0. Level 0 logs
                // nothing, 1 logs only failures, and 2 or more also logs successes; for example,
                // level 1 with a successful call fills neither branch.
                _=int.TryParse(Trace.TraceDataHelper.GetApolloConfigFromNS("AppSettings", "RALVAVEX.Net.Http.Open.AliyunLog.Level","0"),out var alLogLevel);
                Log.Aliyun.Models.BaseAliyunLogModel logModel = null;
                if (isException && alLogLevel>=1)
                {
                    logModel = new Log.Aliyun.Models.ExceptionModel
                    {
                        // 请求体
                        BodyText = context.Parameters.Any() ? Newtonsoft.Json.JsonConvert.SerializeObject(context.Parameters) : "无参数",
                        // 执行时间
                        ExecuteTime = stopwatch.ElapsedMilliseconds,
                        // 方法名
                        Method = context.ServiceMethod.Name,
                        // Ip
                        Ip = RALVAVEXHttp.GetTraceData(Trace.TraceType.UserIpAddress),
                        MachineName = RALVAVEXHttp.GetTraceData(Trace.TraceType.MachineName),
                        // 当前路径
                        Uri = RALVAVEXHttp.GetTraceData(Trace.TraceType.CurrentUrl),
                        AppName = RALVAVEXHttp.GetTraceData(Trace.TraceType.ApplicationName),
                        Content =  dicInfo
                    };

                }
                else if(alLogLevel>=2)
                {
                    // Success records omit the request body; only failure records serialize the
                    // parameters.
                    logModel = new Log.Aliyun.Models.VisitorModel
                    {
                        // 请求体
                        BodyText = null,
                        // 执行时间
                        ExecuteTime = stopwatch.ElapsedMilliseconds,
                        // 方法名
                        Method = context.ServiceMethod.Name,
                        // Ip
                        Ip = RALVAVEXHttp.GetTraceData(Trace.TraceType.UserIpAddress),
                        MachineName = RALVAVEXHttp.GetTraceData(Trace.TraceType.MachineName),
                        // 当前路径
                        Uri = RALVAVEXHttp.GetTraceData(Trace.TraceType.CurrentUrl),
                        AppName = RALVAVEXHttp.GetTraceData(Trace.TraceType.ApplicationName),
                        Content = dicInfo
                    };
                }
                
                if(logModel!=null)
                {
                    try
                    {
                        // Async methods await the post. Sync methods block on it through Task.Run,
                        // so the post's continuations run on a pool thread instead of needing the
                        // blocked caller's context.
                        if (context.IsAsync())
                        {
                            await AliyunLog.PostAliyunLogAsync(logModel, true);
                        }
                        else
                        {
                            Task.Run(() => { return AliyunLog.PostAliyunLogAsync(logModel,true); }).ConfigureAwait(false).GetAwaiter().GetResult();
                        }
                    }
                    catch(Exception logex)
                    {
                        // Caught here so a logging failure neither replaces the call's result nor
                        // hides the exception being rethrown.
                        Serilog.Log.ForContext("logModel", logModel).Error(logex, "RALVAVEX.Net.Http 写入阿里云日志异常");
                    }
                }
                #endregion
            }
        }


        /// <summary>
        /// For async methods, UnwrapAsyncReturnValue awaits the returned task and yields its
        /// result. Invoke therefore sees the response object in both cases rather than a Task.
        /// </summary>
        private async Task<object> RunAndGetReturn(AspectContext context, AspectDelegate next)
        {
            await context.Invoke(next);
            return context.IsAsync() ? await context.UnwrapAsyncReturnValue() : context.ReturnValue;
        }
    }
}
