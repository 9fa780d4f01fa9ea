namespace telroVo
{
    /// <summary>
    /// Nastavení odeslání dotazu na telreTia server
    /// </summary>
    class SendConfiguration
    {
        public string SrvUrl;      //URL služby telreTia serveru
        public string SrvInput;    //odesílaný dotaz
        public string SrvUcer;     //directory where to store created file
        /// <summary>
        /// An empty login sends no Authorization header.
        /// </summary>
        public string SrvLogin;    //Authentification login
        public string SrvPwd;      //authentification password
        public string ProxyURL;    //Proxy URL nebo IP
        /// <summary>
        /// Used only with ProxyURL; null means port 80.
        /// </summary>
        public int? ProxyPort;     //Proxy port - default 80
        public string SOAPAction;  //SOAPAction header parameter
    }
}
