namespace telroVo
{
    /// <summary>
    /// NORVATEC SOAP obálka odesílané zprávy
    /// </summary>
    public enum Envelope
    {
        NO,
        SOA,
        SOB,
        SOW,
        ISVS,
        SOW3,
        PVS
    }
}
