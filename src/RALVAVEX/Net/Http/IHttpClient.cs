using RALVAVEX.Net.Http.Extensions;
using RALVAVEX.Net.Http.Trace;
using RestSharp;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace RALVAVEX.Net.Http
{
    /// <summary>
    /// The Description text on each value is the content type it stands for; DownloadFile carries
    /// none.
    /// </summary>
    public enum HttpContentType
    {
        [Description("application/x-www-form-urlencoded")]
        Default = 1,
        [Description("application/json")]
        Json = 2,
        [Description("application/xml")]
        Xml = 3,
        [Description("multipart/form-data")]
        UploadFile = 4,
        DownloadFile = 5
    }


    

    /// <summary>
    /// The client contract. Only members marked with the log attribute are intercepted when a proxy
    /// is in use.
    /// </summary>
    public interface IHttpClient
    {
        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="reqParam">请求参数，可空（默认会在URL上带参数，可通过addr=0指定BODY传递参数）</param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse Get(string url, IDictionary<string, object> reqParam = null, HeaderParameter header = null, int timeout = 10);

        /// <summary>
        /// Get请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url">请求地址</param>
        /// <param name="reqParam">请求参数，可空（默认会在URL上带参数，可通过addr=0指定BODY传递参数）</param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse<T> Get<T>(string url, IDictionary<string, object> reqParam = null, HeaderParameter header = null, int timeout = 10)
            where T : class;

        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="reqParam">请求参数，可空（默认会在URL上带参数，可通过addr=0指定BODY传递参数）</param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse> GetAsync(string url, IDictionary<string, object> reqParam = null, HeaderParameter header = null, int timeout = 10);

        /// <summary>
        /// Get请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url">请求地址</param>
        /// <param name="reqParam">请求参数，可空（默认会在URL上带参数，可通过addr=0指定BODY传递参数）</param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse<T>> GetAsync<T>(string url, IDictionary<string, object> reqParam = null, HeaderParameter header = null, int timeout = 10)
            where T : class;




        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <param name="timeout"></param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse Post<D>(string url, D body, HeaderParameter header = null, int timeout = 10)
            where D : class;

        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse<T> Post<T>(string url, IDictionary<string, object> body = null, HeaderParameter header = null, int timeout = 10)
            where T : class;

        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse<T> Post<D,T>(string url, D body, HeaderParameter header = null, int timeout = 10)
            where D : class
            where T : class;


        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse> PostAsync<D>(string url, D body, HeaderParameter header = null, int timeout = 10)
            where D : class;
        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse<T>> PostAsync<T>(string url, IDictionary<string, object> body = null, HeaderParameter header = null, int timeout = 10)
            where T : class;

        /// <summary>
        /// Post请求
        /// </summary>
        /// <typeparam name="D"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="body">body对象，不管是否有应大写D，以便于拦截器动态生成参数</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse<T>> PostAsync<D,T>(string url, D body = null, HeaderParameter header = null, int timeout = 10)
            where D : class
            where T : class;

        /// <summary>
        /// These two overloads carry no log attribute, so calls to them are never timed or logged,
        /// even through a proxy.
        /// </summary>
        RALVAVEXHttpResponse Post(string url, IDictionary<string, object> body = null, HeaderParameter header = null, int timeout = 10);
        System.Threading.Tasks.Task<RALVAVEXHttpResponse> PostAsync(string url, IDictionary<string, object> body = null, HeaderParameter header = null, int timeout = 10);


        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="xmlBody">body对象.注意：会强制将请求类型更改为XML,此方法只支持提交XML类型数据</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse PostXml(string url, string xmlBody, HeaderParameter header = null, int timeout = 10);


        
        /// <summary>
        /// Post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="xmlBody">body对象.注意：会强制将请求类型更改为XML,此方法只支持提交XML类型数据</param>
        /// <param name="header">自定义请求头部,如果传入NULL，回采用ContentType.Default</param>
        /// <returns>返回有回调</returns>

        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse> PostXmlAsync(string url, string xmlBody, HeaderParameter header = null, int timeout = 10);



        /// <summary>
        /// HttpClient
        /// </summary>
        /// <param name="url"></param>
        /// <param name="bytes"></param>
        /// <param name="fileName"></param>
        /// <param name="body"></param>
        /// <param name="header"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse<T> HttpClientPostUpload<D,T>(string url, byte[] bytes, string fileName,D body = null, HeaderParameter header = null, int timeout = 60)
            where D:class
            where T : class;

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="savePath">保存路径</param>
        /// <param name="header"></param>
        /// <param name="method"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [RALVAVEXLogIntercept]
        RALVAVEXHttpResponse DownloadFile(string url,string savePath, HeaderParameter header = null, Method method= Method.Get, IDictionary<string, object> body = null, int timeout = 100);

        /// <summary>
        /// Timeouts default to 10 for plain calls, 60 for upload and 100 for download, in the same
        /// unit the implementation uses.
        /// </summary>
        [RALVAVEXLogIntercept]
        System.Threading.Tasks.Task<RALVAVEXHttpResponse> DownloadFileAsync(string url, string savePath, HeaderParameter header = null, Method method = Method.Get, IDictionary<string, object> body = null, int timeout = 100);


        

    }
}
