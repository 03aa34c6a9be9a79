/*
 * Holds the result of a request made through RestHttpClient, copied from a RestSharp response by
 * the ToRALVAVEXResponse extensions. The generic form adds a typed Body.
 */
using Microsoft.AspNetCore.Http;
using RestSharp;
using System;
using System.Net;

namespace RALVAVEX.Net.Http
{
    /// <summary>
    /// 泛型返回结果
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class RALVAVEXHttpResponse<T> : RALVAVEXHttpResponse where T : class
    {
        /// <summary>
        /// Filled by JSON deserialization of Content only when the call completed without an error;
        /// otherwise it stays null.
        /// </summary>
        public T Body { get; set; }
    }

    /// <summary>
    /// OHL返回结果
    /// </summary>
    public class RALVAVEXHttpResponse
    {
        /// <summary>
        /// 文本返回
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 消息状态。消息一样的时候，不一定是一样的状态
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 返回的Cookies
        /// </summary>
        public CookieCollection Cookies { get; set; }

        public Exception ErrorException { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
