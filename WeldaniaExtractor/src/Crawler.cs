/*
 * Fetches pages over HTTP, HTTPS or any other scheme WebRequest supports, and returns them as
 * text, bytes or streams. The fetch methods go through Crawl(Uri) for plain GETs, or through
 * CrawlCore for GETs and POSTs with headers and a content type. Both configure the request through
 * InitHttpWebRequest, and both return null after raising ExceptionReceived when anything fails.
 * GetResponseString(WebResponse) enforces the length limit and hands the response to Decode, which
 * unzips gzip bodies and picks the charset. Instance properties such as the user agent, encoding
 * and cookie container apply per request, while the proxy settings are static and shared by all
 * instances, and UploadFile builds a multipart POST by hand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Weldania.Extractor
{
    /// <summary>
    /// 抓取器
    /// </summary>
    public class Crawler
    {
        /// <summary>
        /// This form content type is set on every request unless a caller passes its own through
        /// CrawlByPost. UploadFile replaces it with multipart.
        /// </summary>
        private const string DefaultContentType = "application/x-www-form-urlencoded";

        /// <summary>
        /// 全局代理设置
        /// </summary>
        public static IWebProxy GlobalProxy { get; set; }

        /// <summary>
        /// 启用全局代理设置
        /// </summary>
        public static bool EnableGlobalProxy { get; set; }

        /// <summary>
        /// 禁用自动跳转
        /// </summary>
        public bool DisEnableAutoRedirect { get; set; }

        /// <summary>
        /// 用户代理
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// 响应内容最大长度，以Byte计
        /// </summary>
        public int MaxContentLength { get; set; }

        /// <summary>
        /// cookie管理器
        /// </summary>
        public CookieContainer CookieManager { get; set; }

        /// <summary>
        /// 爬取时发生的异常
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// ctor
        /// </summary>
        public Crawler()
        {
            // The limit is 50,000,000 bytes, a decimal 50 MB, and GetResponseString compares the
            // declared ContentLength against it.
            MaxContentLength = 50 * 1000000;//50M
        }

        /// <summary>
        /// 从cookiemanager获取cookie
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public string GetCookie(Uri uri)
        {
            // With no container no cookies are kept, so an empty string is returned instead of
            // calling through null.
            if (CookieManager == null)
                return string.Empty;

            // Returns the Cookie header value that the container would send to this uri.
            return CookieManager.GetCookieHeader(uri);
        }

        /// <summary>
        /// 爬取异常事件
        /// </summary>
        public event EventHandler<CrawlExceptionEventArgs> ExceptionReceived;

        /// <summary>
        /// 爬取异常通知
        /// </summary>
        /// <param name="e"></param>
        protected void OnExceptionReceived(CrawlExceptionEventArgs e)
        {
            // The failure is stored before the handlers run, so the last failure can be read from
            // Exception afterwards. The value is overwritten by each new failure and never
            // cleared.
            Exception = e.InnerException;

            // The handler is copied to a local, so one removed by another thread between the check
            // and the call cannot be invoked through null.
            var handler = ExceptionReceived;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// 从 uri 返回 responsestring
        /// </summary>
        /// <param name="uc"></param>
        /// <returns></returns>
        public string GetResponseString(UrlContext uc)
        {
            WebResponse webResponse;

            // RequestMode.Get goes through Crawl(Uri). Any other mode posts the UrlContext's
            // request string, encoded as ASCII.
            if (uc.RequestMode == RequestMode.Get)
                webResponse = Crawl(uc.Uri);
            else
                webResponse = Crawl(uc.Uri, uc.GetRequestString(), Encoding.ASCII);

            // A failed fetch returns null, which becomes an empty string here.
            return GetResponseString(webResponse);
        }

        /// <summary>
        /// 从 uri 返回 responsestring
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public string GetResponseString(Uri uri)
        {
            WebResponse webResponse = Crawl(uri);

            return GetResponseString(webResponse);
        }

        /// <summary>
        /// 从uri get返回responsestring
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="headers"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string GetResponseString(Uri uri, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            WebResponse webResponse = CrawlByGet(uri, headers, encoding);

            return GetResponseString(webResponse);
        }

        /// <summary>
        /// 从 uri get 返回一个response stream
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public Stream GetResponseStream(Uri uri)
        {
            WebResponse webResult = Crawl(uri);

            // A failed fetch was already reported through ExceptionReceived and gives null.
            return webResult == null ? null : webResult.GetResponseStream();
        }

        /// <summary>
        /// 从 uri get 返回一个response stream
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="headers"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public Stream GetResponseStream(Uri uri, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            WebResponse webResult = CrawlByGet(uri, headers, encoding);

            // A failed fetch was already reported through ExceptionReceived and gives null.
            return webResult == null ? null : webResult.GetResponseStream();
        }

        /// <summary>
        /// 从 uri get 一个 bytearray
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="headers"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public byte[] GetResponseBytes(Uri uri, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            // Failures while the body is being read are reported through ExceptionReceived too,
            // and they also give an empty array.
            try
            {
                WebResponse webResult = CrawlByGet(uri, headers, encoding);
                // A failed fetch was already reported through ExceptionReceived.
                if (webResult == null)
                    return new byte[0];
                // Disposing the response after the copy releases its connection.
                using (webResult)
                {
                    var stream = webResult.GetResponseStream();

                    // A network stream has no Length, so the body is read to its end.
                    var body = new MemoryStream();
                    stream.CopyTo(body);
                    return body.ToArray();
                }
            }
            catch (Exception ex)
            {
                OnExceptionReceived(new CrawlExceptionEventArgs(ex));
            }

            // This line is reached only after a caught exception.
            return new byte[0];
        }

        /// <summary>
        /// 从 uri post 返回 response
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="post"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string GetResponseString(Uri uri, string post, Encoding encoding)
        {
            // Posts with the default form content type and no extra headers.
            WebResponse webResult = Crawl(uri, post, encoding);

            return GetResponseString(webResult);
        }

        /// <summary>
        /// 从 uri post 返回 response
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="post"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string GetResponseString(Uri uri, string post, string contentType, Encoding encoding)
        {
            // The caller's content type replaces the form default, and no extra headers are sent.
            WebResponse webResult = CrawlByPost(uri, post, contentType, null, encoding);

            return GetResponseString(webResult);
        }

        /// <summary>
        /// A malformed url throws from the Uri constructor before any fetch is tried.
        /// </summary>
        public string Get(string url)
        {
            return GetResponseString(new Uri(url));
        }

        /// <summary>
        /// web response service
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        public string GetResponseString(WebResponse res)
        {
            // Null is what the fetch methods return after a failure, so it becomes empty text.
            if (res == null)
                return string.Empty;

            Uri uri = res.ResponseUri;

            // ContentLength is -1 when the server declares none, so only a declared length above
            // the limit is rejected. For example, 60,000,000 against the default 50,000,000 closes
            // the response and throws.
            if (res.ContentLength > MaxContentLength)
            {
                // The response is closed here because the caller never receives it.
                res.Close();
                // Unlike fetch failures, this one is thrown rather than raised as an event.
                throw new CrawlException(uri.AbsoluteUri + ": the content is too long.");
            }

            // A null Encoding lets Decode take the charset from the response. Otherwise the fixed
            // encoding is used whatever the server declares.
            if (Encoding == null)
                return Decode(res);
            else
                return Decode(res, Encoding);
        }

        /// <summary>
        /// 初始化 HttpWebRequest
        /// </summary>
        /// <param name="hwr"></param>
        private void InitHttpWebRequest(HttpWebRequest hwr, string contentType)
        {
            hwr.ContentType = contentType;
            hwr.AllowAutoRedirect = !DisEnableAutoRedirect;
            // Setting Proxy to null stops the system default proxy from being used. It is replaced
            // below only when the static global switch is on.
            hwr.Proxy = null;
            hwr.UseDefaultCredentials = true;
            // Without a user agent of its own, the request sends this fixed browser string.
            if (string.IsNullOrEmpty(UserAgent))
                hwr.UserAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
            else
                hwr.UserAgent = UserAgent;
            // Disables the Expect: 100-continue handshake so POST bodies are sent at once. The
            // setting lives on the ServicePoint, so it also affects later requests to the same
            // host.
            hwr.ServicePoint.Expect100Continue = false;
            hwr.KeepAlive = true;

            if (EnableGlobalProxy)
                hwr.Proxy = GlobalProxy;

            // One shared container carries cookies set by earlier responses into later requests.
            if (CookieManager != null)
                hwr.CookieContainer = CookieManager;
        }

        private void InitHttpWebRequest(HttpWebRequest hwr)
        {
            InitHttpWebRequest(hwr, DefaultContentType);
        }

        /// <summary>
        /// 从 post 抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        public string GetPostResponseString(Uri uri,
             List<KeyValuePair<string, string>> data, Encoding ec)
        {
            return GetResponseString(Post(uri, data, null, ec));
        }

        /// <summary>
        /// 按指定的header从 post 抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <param name="header"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        public string GetPostResponseString(Uri uri,
            List<KeyValuePair<string, string>> data,
            List<KeyValuePair<string, string>> header, Encoding ec)
        {
            return GetResponseString(Post(uri, data, header,ec));
        }

        /// <summary>
        /// 按指定的header从 post 抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="data"></param>
        /// <param name="headers"></param>
        /// <param name="ec"></param>
        /// <returns></returns>
        public WebResponse Post(Uri uri,
            List<KeyValuePair<string, string>> data,
            List<KeyValuePair<string, string>> headers, Encoding ec)
        {
            StringBuilder sb = new StringBuilder();
            // Pairs are joined as key=value&key=value with no URL encoding, so values must already
            // be encoded. For example, [(a,1),(b,x y)] gives "a=1&b=x y".
            foreach (var o in data)
            {
                // The separator goes in before every pair except the first.
                if (sb.Length > 0)
                    sb.Append("&");
                sb.Append(o.Key).Append("=").Append(o.Value);
            }
            return CrawlByPost(uri, sb.ToString(), headers, ec);
        }

        /// <summary>
        /// 抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="post"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public WebResponse Crawl(Uri uri, string post, Encoding encoding)
        {
            return CrawlByPost(uri, post, null, encoding);
        }

        /// <summary>
        /// 按指定的header抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="post"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public WebResponse CrawlByPost(Uri uri, string post, string contentType, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            return CrawlCore(uri, "Post", post, contentType, headers, encoding);
        }

        /// <summary>
        /// 按指定的header抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="post"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public WebResponse CrawlByPost(Uri uri, string post, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            return CrawlCore(uri, "Post", post, headers, encoding);
        }

        /// <summary>
        /// 从 uri get 网页
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="headers"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public WebResponse CrawlByGet(Uri uri, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            return CrawlCore(uri, "Get", null, headers, encoding);
        }

        /// <summary>
        /// Forwards with the default form content type.
        /// </summary>
        private WebResponse CrawlCore(Uri uri, string method, string post, List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            return CrawlCore(uri, method, post, DefaultContentType, headers, encoding);
        }

        private WebResponse CrawlCore(Uri uri, string method, string post,
            string contentType,
            List<KeyValuePair<string, string>> headers, Encoding encoding)
        {
            WebResponse res = null;
            try
            {
                // HTTP and HTTPS get a fully configured HttpWebRequest. Any other scheme, such as
                // file, gets a bare WebRequest with only the method set, so cookies, headers, post
                // data and the user agent do not apply to it.
                if (uri.Scheme == Uri.UriSchemeHttp
                    || uri.Scheme == Uri.UriSchemeHttps)
                {
                    HttpWebRequest hwr = WebRequest.Create(uri) as HttpWebRequest;
                    InitHttpWebRequest(hwr, contentType);
                    hwr.Method = method;
                    InitHeaders(headers, hwr);
                    // The certificate callback is process-wide on ServicePointManager, so this
                    // assignment governs every later HTTPS request in the process.
                    if (uri.Scheme == Uri.UriSchemeHttps)
                        ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;

                    // The method is compared case-sensitively with "Get", so only the exact string
                    // from CrawlByGet skips the body. A null post with any other method throws in
                    // GetBytes, and the catch reports it.
                    if (method != "Get")
                    {
                        // The body is encoded first so its exact byte count can be set as
                        // ContentLength before the request stream is opened.
                        byte[] data = encoding.GetBytes(post);
                        hwr.ContentLength = data.Length;

                        var stream = hwr.GetRequestStream();
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }

                    // GetResponse throws WebException for error statuses such as 404, so those
                    // also end in the catch with a null result.
                    res = hwr.GetResponse();
                }
                else
                {
                    WebRequest hr = WebRequest.Create(uri);
                    hr.Method = method;
                    res = hr.GetResponse();
                }
            }
            catch (Exception ex)
            {
                // No exception leaves this method: each one goes to ExceptionReceived, and the
                // caller gets null.
                OnExceptionReceived(new CrawlExceptionEventArgs(ex));
            }

            return res;
        }

        /// <summary>
        /// Referer and Accept are restricted headers that Headers.Add rejects, so they are set
        /// through their properties. Key matching is exact and case-sensitive, so "referer" goes to
        /// Add instead.
        /// </summary>
        private static void InitHeaders(List<KeyValuePair<string, string>> headers, HttpWebRequest hwr)
        {
            // A null list adds nothing.
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    switch (item.Key)
                    {
                        case "Referer":
                            hwr.Referer = item.Value;
                            break;
                        case "Accept":
                            hwr.Accept = item.Value;
                            break;
                        default:
                            hwr.Headers.Add(item.Key, item.Value);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 抓取
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public WebResponse Crawl(Uri uri)
        {
            // This is the same flow as CrawlCore for a GET, but it sends no caller headers and
            // uses "GET" in capitals.
            WebResponse res = null;
            try
            {
                if (uri.Scheme == Uri.UriSchemeHttp
                    || uri.Scheme == Uri.UriSchemeHttps)
                {
                    HttpWebRequest hwr = WebRequest.Create(uri) as HttpWebRequest;
                    InitHttpWebRequest(hwr);
                    hwr.Method = "GET";

                    if (uri.Scheme == Uri.UriSchemeHttps)
                        ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;

                    res = hwr.GetResponse();
                }
                else
                {
                    WebRequest hr = WebRequest.Create(uri);
                    hr.Method = "GET";
                    res = hr.GetResponse();
                }
            }
            catch (Exception ex)
            {
                OnExceptionReceived(new CrawlExceptionEventArgs(ex));
            }

            return res;
        }

        #region Decode

        /// <summary>
        /// 按指定编码解码
        /// </summary>
        /// <param name="res"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string Decode(WebResponse res, Encoding encoding)
        {
            Stream stream = null;

            // The header value is lower-cased before the comparison, so "GZIP" is unzipped too.
            // Any other encoding is read as is.
            if (res.Headers.Get("Content-Encoding") != null
                && res.Headers.Get("Content-Encoding").ToLower() == "gzip")
            {
                // GZipStream wraps the response stream, so disposing the reader below closes both.
                stream = new GZipStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
            }
            else
            {
                stream = res.GetResponseStream();
            }

            string text = string.Empty;

            // The reader is disposed even when reading fails. In that case the text stays empty
            // and the error goes to ExceptionReceived.
            using (StreamReader reader = new StreamReader(stream, encoding))
            {
                try
                {
                    text = reader.ReadToEnd();
                    res.Close();
                }
                catch (Exception ex)
                {
                    OnExceptionReceived(new CrawlExceptionEventArgs(ex));
                }
            }

            return text;
        }

        /// <summary>
        /// 自动从 webresponse 中取 encoding 并解码
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        public string Decode(WebResponse res)
        {
            // UTF-8 is kept when the response declares no charset or the charset lookup fails.
            Encoding encoding = Encoding.UTF8;
            try
            {
                // For a non-HTTP response this cast gives null, the property access below throws,
                // and the catch reports the error and keeps UTF-8.
                var httpResponse = res as HttpWebResponse;
                // The charset comes from Content-Type; Content-Encoding names the compression.
                string sCharacterSet = httpResponse.CharacterSet;
                // GetEncoding throws for an unknown charset name, which is reported the same way
                // and leaves UTF-8.
                if (!string.IsNullOrEmpty(sCharacterSet))
                    encoding = Encoding.GetEncoding(sCharacterSet);
            }
            catch (Exception ex)
            {
                OnExceptionReceived(new CrawlExceptionEventArgs(ex));
            }
            
            return Decode(res, encoding);
        }
        #endregion

        #region 证书验证回调函数

        /// <summary>
        /// Rejects any certificate with a name mismatch, chain error or missing certificate.
        /// </summary>
        private bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        #endregion

        /// <summary>
        ///   上传单个文件
        /// </summary>
        /// <param name="path">     文件路径，不能只是文件名</param>
        /// <param name="url">      服务器地址 </param>
        /// <param name="fileFormName">文件对应的表单名称</param>
        /// <param name="postData">其他的数据，模拟表单形式上传:param1=value1&param=value2，如果没有，为  null</param> 
        /// <param name="endWithBoundary">是否在数据末尾添加boundary</param>
        /// <returns></returns>
        /// <remarks>此代码仅作个人测试，如果要实际投入使用，可能需要进一步改进</remarks>
        public string UploadFile(string path, string url, string fileFormName, string postData, List<KeyValuePair<string, string>> headers, bool endWithBoundary=true)
        {
            //此处文件的mime类型一般为 image/jpeg ,作了简化,各位可自己改进从文件名获取的方法
            string contentType = "image/jpeg";
            // The boundary is dashes plus the current tick count in hex, so it changes from call
            // to call. It must not occur inside the file bytes, or the server cannot split the
            // parts.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // InitHttpWebRequest sets the form content type, which the multipart type with its
            // boundary replaces two lines below.
            InitHttpWebRequest(request);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            if (headers != null)
            {
                InitHeaders(headers, request);
            }
            //文件正文之前的头部信息
            StringBuilder sb = new StringBuilder();
            // The file part header is --boundary, a Content-Disposition with the form name and the
            // bare file name, a Content-Type, and then a blank line before the raw bytes. For
            // example, a path of c:\a\b.jpg gives filename="b.jpg".
            sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(fileFormName);
            sb.Append("\"; filename=\"");
            sb.Append(Path.GetFileName(path));
            sb.Append("\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: ");
            sb.Append(contentType);
            sb.Append("\r\n");
            sb.Append("\r\n");

            string texthead = "";

            if (!string.IsNullOrEmpty(postData))
            {
                // The CRLF ends the file bytes before the first text part's boundary.
                StringBuilder sb2 = new StringBuilder("\r\n");//参数
                // Fields are split on '&' without decoding. A piece with no '=' makes its[1] throw
                // IndexOutOfRangeException.
                string[] postdataarr = postData.Split('&');

                foreach (var data in postdataarr)
                {
                    // Only the first '=' splits, so a value may hold '='.
                    var its = data.Split(new[] { '=' }, 2);
                    sb2.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, its[0], its[1]);
                }

                // The text block ends with its own closing boundary.
                sb2.AppendFormat("--{0}--\r\n", boundary);

                texthead = sb2.ToString();
            }

            string posthead = sb.ToString();
            // ASCII encoding turns non-ASCII characters in the form name, file name or values into
            // '?'.
            byte[] postHeaderBytes = Encoding.ASCII.GetBytes(posthead);
            byte[] texHeaderBytes = Encoding.ASCII.GetBytes(texthead);
            
            //files added

            byte[] files = endWithBoundary? Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n") : new byte[0];
            // The file length must be known at this point, because ContentLength has to be set
            // before the request stream opens.
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // ContentLength is the exact sum of the four blocks written below. For example, a
            // 180-byte header, a 5,000-byte file, no text and a 50-byte closing block give 5,230.
            long length = postHeaderBytes.Length+ fileStream.Length+ texHeaderBytes.Length+files.Length;
            request.ContentLength = length;
            // Assigned unconditionally, so a null CookieManager sends no cookies here.
            request.CookieContainer = CookieManager;
            // Redirects are followed here regardless of DisEnableAutoRedirect.
            request.AllowAutoRedirect = true;
            // Raises the connection limit on the shared ServicePoint, which also applies to other
            // requests to the same host.
            request.ServicePoint.ConnectionLimit = 30;
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
            // The buffer is as large as the whole file, so the file is read into memory in one
            // pass.
            byte[] buffer = new byte[(int)fileStream.Length];
            int size = 0;
            while ((size = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, size);
            }
            fileStream.Close();

            // The text fields follow the file bytes; their part begins with the CRLF that closes
            // the file part.
            // An empty block is not written: under Mono a zero-length Write after the last byte of
            // ContentLength sends the body again.
            if (texHeaderBytes.Length > 0)
                requestStream.Write(texHeaderBytes, 0, texHeaderBytes.Length);
            if (files.Length > 0)
                requestStream.Write(files, 0, files.Length);
            requestStream.Close();

            // UploadFile has no catch, so error statuses throw WebException out to the caller
            // instead of raising ExceptionReceived.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // Decode picks the charset from the response.
            return Decode(response);
        }
    }
}
