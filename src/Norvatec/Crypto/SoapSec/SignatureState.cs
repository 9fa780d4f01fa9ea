namespace Norvatec.Crypto.SoapSec
{
    /// <summary>
    /// Result of a signature or hash token check; None when the message has no header or no
    /// signature or token was found.
    /// </summary>
    public enum SignatureState
    {
        None,
        Valid,
        Invalid
    }
}
