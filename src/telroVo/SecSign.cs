namespace telroVo
{
    /// <summary>
    /// Typ zabezpečení zprávy
    /// </summary>
    public enum SecSign
    {
        NONE,
        TELRETIA,
        TELRETIA512,
        SHA512HASH
    }
}
