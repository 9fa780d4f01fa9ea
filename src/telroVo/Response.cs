namespace telroVo
{
    /// <summary>
    /// Výsledek komunikace
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Odpověď serveru nebo vytvořený dotaz
        /// </summary>
        public string resp;
        /// <summary>
        /// Návratový kód, "0" je úspěch
        /// </summary>
        public string ExC;
        /// <summary>
        /// Text chyby
        /// </summary>
        public string ExT;

        public Response(string resp, string exC, string exT)
        {
            this.resp = resp;
            ExC = exC;
            ExT = exT;
        }

        public Response(ResponseException rex) : this(null, rex.Code, rex.Message) { }

        /// <summary>
        /// Chyba konfigurace (XConf002) - message je název chybného prvku
        /// </summary>
        public Response(string message) : this(null, "XConf002", message) { }
    }
}
