using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using System.Security;

namespace telroVo
{
     /// <summary>
    /// Obecný konfigurační objekt
    /// </summary>
    [Serializable()]
    public class Configuration:IConfiguration
    {
        /// <summary>
        /// Proxy URL nebo IP
        /// </summary>
        [XmlElement("proxyAddress")]
        public string ProxyUri;          //Proxy URL nebo IP
        /// <summary>
        /// Proxy Port - jinak  je default (80)
        /// </summary>
        [XmlElement("proxyPort")]
        public int? ProxyPort;            //Proxy port - default 80
        /// <summary>
        /// SMTP server
        /// </summary>
        [XmlElement("smtpAddress")]
        public string SmtpAddress;        //SMTP server 
        /// <summary>
        /// SMTP port
        /// </summary>
        [XmlElement("smtpPort")]
        public int? SmtpPort;             //SMTP port (default 25) 

        /// <summary>
        /// Obdobné jako ShouldSerialize{Name}, ale pro nullable typy - předchází chybě (Váóexception) při přířazení null
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeProxyPort()
        {
            //Property is null
            return this.ProxyPort != null;
        }
        /// <summary>
        /// Obdobné jako ShouldSerialize{Name}, ale pro nullable typy - předchází chybě (Váóexception) při přířazení null
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeSmtpPort()
        {
            //Property is null
            return SmtpPort != null;
        }

        /// <returns>URL proxy </returns>
        public string getProxyAddress()
        {
            return ProxyUri;
        }

        /// <param name="proxyAddr">The proxyAddr to set.</param>
        public void setProxyAddress(string proxyAddr)
        {
            ProxyUri = proxyAddr;
        }

        /// <returns>Proxy port </returns>
        public int getProxyPort()
        {
            // A missing port is reported as 0, not the default 80 named in the comments, so
            // callers must treat 0 as "not set".
            if (ProxyPort == null) return 0;
            return (int)ProxyPort;
        }

        public void setProxyPort(int proxyPort)
        {
            ProxyPort = proxyPort;
        }

        /// <returns>SMTP server url</returns>
        public string getSMTPaddress()
        {
            return SmtpAddress;
        }

        /// <returns>SMTP port</returns>
        public int getSMTPport()
        {
            // A missing SMTP port is also reported as 0.
            if (SmtpPort == null) return 0;
            return (int)SmtpPort;
        }
    }
}
