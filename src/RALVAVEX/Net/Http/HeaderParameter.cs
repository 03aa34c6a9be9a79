/*
 * Describes the headers of one outgoing request. AsDictionary turns each property into a header
 * named by its DisplayName, and GetRestClient sends only the entries whose value is not null or
 * empty. The constructors only preset ContentType and Authorization.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RALVAVEX.Net.Http
{
    public class HeaderParameter
    {
        public HeaderParameter()
        {
        }

        public HeaderParameter(HttpContentType contentType)
        {
            ContentType = contentType;
        }

        public HeaderParameter(HttpContentType contentType, string authorization) : this(contentType)
        {
            Authorization = authorization;
        }

        [DisplayName("Content-Type")]
        public HttpContentType ContentType { get; set; } = HttpContentType.Default;

        [DisplayName("Authorization")]
        public string Authorization { get; set; }

        [DisplayName("User-Agent")]
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/66.0.3359.117 Safari/537.36";

        [DisplayName("Host")]
        public string Host { get; set; }

        [DisplayName("Referer")]
        public string Referer { get; set; }

        [DisplayName("Origin")]
        public string Origin { get; set; }

        [DisplayName("Accept")]
        public string Accept { get; set; } = "*/*";

        /// <summary>
        /// Extra headers. In GetRestClient an entry whose key exactly matches one of the display
        /// names above (ordinal, case-sensitive) replaces that property's value, and any other key
        /// is added as a new header.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }
}
