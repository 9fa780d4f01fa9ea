using System;

namespace telroVo
{
    /// <summary>
    /// Chyba komunikátoru s návratovým kódem
    /// </summary>
    public class ResponseException : Exception
    {
        /// <summary>
        /// Návratový kód chyby
        /// </summary>
        public string Code;

        public ResponseException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
