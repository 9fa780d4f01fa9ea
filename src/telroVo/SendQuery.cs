/*
 * Posts the configured query as UTF-8 XML to the telreTia server and returns the reply in a
 * Response with code "0". Any failure while sending or reading becomes a ResponseException with
 * code X200001. When SrvUcer names an existing directory, the reply is also saved there as a file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace telroVo
{
    /// <summary>
    /// Odeslání dotazu na telreTia server
    /// </summary>
    class SendQuery
    {
        private SendConfiguration _Conf;

        public SendQuery(SendConfiguration conf)
        {
            _Conf = conf;
        }

        /// <summary>
        /// Odešle SrvInput metodou POST na SrvUrl a vrátí odpověď serveru s kódem "0".
        /// </summary>
        public Response Send()
        {
            string reply;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_Conf.SrvUrl);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                if (!string.IsNullOrEmpty(_Conf.SrvLogin))
                {
                    // Login and password are joined with a colon, UTF-8 encoded and Base64
                    // encoded, so "a" and "b" give "Basic YTpi"; a null password leaves "a:".
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_Conf.SrvLogin + ":" + _Conf.SrvPwd));
                }
                if (!string.IsNullOrEmpty(_Conf.ProxyURL))
                {
                    // A null ProxyPort falls back to 80.
                    request.Proxy = new WebProxy(_Conf.ProxyURL, _Conf.ProxyPort ?? 80);
                }
                if (!string.IsNullOrEmpty(_Conf.SOAPAction))
                {
                    request.Headers["SOAPAction"] = _Conf.SOAPAction;
                }
                // A null query sends an empty body; ContentLength is set before the request stream
                // is opened and equals the byte count.
                byte[] body = Encoding.UTF8.GetBytes(_Conf.SrvInput ?? "");
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    reply = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // HTTP error statuses arrive here as well, because GetResponse throws for them;
                // only the message of the original exception is kept.
                throw new ResponseException("X200001", "Chyba při komunikaci se serverem: " + ex.Message);
            }
            // Saving runs outside the try, so a write error here is not turned into a
            // ResponseException.
            if (!string.IsNullOrEmpty(_Conf.SrvUcer) && Directory.Exists(_Conf.SrvUcer))
            {
                // The name comes from local time to the millisecond, so two replies within the
                // same millisecond write the same file.
                File.WriteAllText(Path.Combine(_Conf.SrvUcer, "telreTia_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml"), reply, Encoding.UTF8);
            }
            return new Response(reply, "0", null);
        }
    }
}
