/*
 * Provides the reflection and conversion helpers used by the HTTP client. It turns objects into
 * dictionaries keyed by DisplayName and back, converts RestSharp responses into
 * RALVAVEXHttpResponse, and strips HTML tags for error messages. AsDictionary maps HeaderParameter
 * properties to header names, and typed request bodies to form or JSON fields. The response
 * converters wrap any failure in an exception whose message includes the status and the
 * tag-stripped content.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using RALVAVEX.Net.Http;

namespace System
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// IDictionary到对象的转换
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T ToObject<T>(this IDictionary<string, object> source)
            where T : class, new()
        {
            // Keys are matched to property names, not DisplayName values, so this does not reverse
            // AsDictionary for renamed properties. Each key must name a public property of T whose
            // type accepts the value, otherwise the call throws.
            var someObject = new T();
            var someObjectType = someObject.GetType();

            foreach (var item in source)
            {
                someObjectType.GetProperty(item.Key).SetValue(someObject, item.Value, null);
            }

            return someObject;
        }

        public static IDictionary<string, object> AsDictionary(this object source, BindingFlags bindingAttr = BindingFlags.Public | BindingFlags.Instance)
        {
            var dictionary = new Dictionary<string, object>();
            // Reads public instance properties by default; a null source throws on GetType.
            foreach (PropertyInfo property in source.GetType().GetProperties(bindingAttr))
            {
                object value = property.GetValue(source, null);
                string key = property.Name;
                DisplayNameAttribute displayName = property.GetCustomAttributes(typeof(DisplayNameAttribute), true)
                    .Cast<DisplayNameAttribute>()
                    .SingleOrDefault();
                if (displayName != null)
                {
                    key = displayName.DisplayName;
                }
                // Two properties mapped to one key, such as a DisplayName equal to another
                // property's name, throw instead of overwriting.
                if (dictionary.ContainsKey(key))
                {
                    throw new Exception("字典Key重复" + key);
                }
                dictionary.Add(key, value);
            }

            return dictionary;
        }

        /// <summary>
        /// 将RestSharp.RestResponse转换为OHLHttpResponse
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        public static RALVAVEXHttpResponse ToRALVAVEXResponse(this RestSharp.RestResponse resp)
        {
            try
            {
                RALVAVEXHttpResponse ralvavexResp = new RALVAVEXHttpResponse
                {
                    Content = resp.Content,
                    ErrorException = resp.ErrorException,
                    ErrorMessage = resp.ErrorMessage,
                    StatusCode = resp.StatusCode,
                    ResponseStatus = resp.ResponseStatus,
                    Cookies = resp.Cookies
                };
                return ralvavexResp;
            }
            catch (Exception exp)
            {
                // The wrapped message keeps the original text and adds ResponseStatus and the
                // content with tags removed, so an HTML error page stays readable.
                string msg = $"{exp.Message},ResponseStatus:{resp.ResponseStatus},Content:{resp.Content?.RemoveHtmlTag()}";
                throw new Exception(msg, exp);
            }
        }

        /// <summary>
        /// 将RestSharp.RestResponse转换为OHLHttpResponse
        /// </summary>
        /// <param name="resp"></param>
        /// <returns></returns>
        public static RALVAVEXHttpResponse<T> ToRALVAVEXResponse<T>(this RestSharp.RestResponse resp) where T : class
        {
            try
            {
                RALVAVEXHttpResponse<T> ralvavexResp = new RALVAVEXHttpResponse<T>
                {
                    Content = resp.Content,
                    ErrorException = resp.ErrorException,
                    ErrorMessage = resp.ErrorMessage,
                    StatusCode = resp.StatusCode,
                    ResponseStatus = resp.ResponseStatus,
                    Cookies = resp.Cookies
                };
                // Body is deserialized only for a completed call with non-blank content and no
                // error. Malformed JSON throws and is wrapped below.
                if (!String.IsNullOrWhiteSpace(resp.Content)
                    && resp.ResponseStatus == RestSharp.ResponseStatus.Completed
                    && resp.ErrorException == null
                    && String.IsNullOrEmpty(resp.ErrorMessage))
                {
                    ralvavexResp.Body = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(resp.Content);
                }
                return ralvavexResp;
            }
            catch (Exception exp)
            {
                string msg = $"{exp.Message},ResponseStatus:{resp.ResponseStatus},Content:{resp.Content?.RemoveHtmlTag()}";
                throw new Exception(msg, exp);
            }
        }

        public static string RemoveHtmlTag(this string source)
        {
            // Copies every character outside angle brackets, e.g. <b>hi</b> gives hi. After an
            // unclosed < the rest of the string is dropped, and a lone > is simply removed.
            char[] temp = new char[source.Length];
            int count = 0;
            bool flag = false;
            for (int i = 0; i < source.Length; i++)
            {
                char x = source[i];
                if (x == '<')
                {
                    flag = true;
                    continue;
                }
                else if (x == '>')
                {
                    flag = false;
                    continue;
                }
                if (!flag)
                {
                    temp[count] = x;
                    count++;
                }
            }

            return new string(temp, 0, count);
        }
    }
}
