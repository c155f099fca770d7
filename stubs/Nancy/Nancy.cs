// Stand-in for Nancy: a small working replacement holding only the members this program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Nancy.IO;
using Nancy.Security;

namespace Nancy
{
    /// <summary>
    /// Only the codes this program uses are defined, whereas Nancy's enum covers the full HTTP set.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        NoContent = 204,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        InternalServerError = 500
    }

    public class Url
    {
        public string Scheme { get; set; } = "http";
        public string HostName { get; set; }
        public int? Port { get; set; }
        public string Path { get; set; } = "/";
        public string Query { get; set; } = string.Empty;
    }

    public class Request
    {
        /// <summary>
        /// The ip, certificate and protocol version arguments are dropped, whereas Nancy keeps them
        /// as UserHostAddress, ClientCertificate and ProtocolVersion.
        /// </summary>
        public Request(string method, Url url, RequestStream body, IDictionary<string, IEnumerable<string>> headers, string ip, byte[] certificate, string protocolVersion)
        {
            Method = method;
            Url = url;
            Body = body ?? new RequestStream(null);
            Headers = headers ?? new Dictionary<string, IEnumerable<string>>();
        }

        public string Method { get; }
        public Url Url { get; }
        public string Path => Url.Path;
        public RequestStream Body { get; }
        public IDictionary<string, IEnumerable<string>> Headers { get; }
    }

    public class NancyCookie
    {
        public NancyCookie(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
        public string Path { get; set; } = "/";

        /// <summary>
        /// Nancy's cookie also writes expires, domain, Secure and HttpOnly attributes when they are
        /// set, but this one carries only name, value and path.
        /// </summary>
        public override string ToString() => $"{Name}={Value}; path={Path}";
    }

    public class Response : IDisposable
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public string ContentType { get; set; } = "text/html";
        public string ReasonPhrase { get; set; }
        public Action<Stream> Contents { get; set; } = _ => { };
        public IList<NancyCookie> Cookies { get; } = new List<NancyCookie>();

        public static implicit operator Response(string contents) => new Response
        {
            Contents = s => { var bytes = Encoding.UTF8.GetBytes(contents); s.Write(bytes, 0, bytes.Length); }
        };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public virtual void Dispose()
        {
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        public IUserIdentity CurrentUser { get; set; }
    }
}

namespace Nancy.IO
{
    /// <summary>
    /// The request body, read into memory so handlers can read it at any time.
    /// </summary>
    public class RequestStream : MemoryStream
    {
        public RequestStream(Stream source)
        {
            source?.CopyTo(this);
            Position = 0;
        }
    }
}

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }
    }
}
