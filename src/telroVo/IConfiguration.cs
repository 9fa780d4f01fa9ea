namespace telroVo
{
    /// <summary>
    /// Obecná konfigurace komunikátoru, implementuje ji Configuration.
    /// </summary>
    public interface IConfiguration
    {
    }
}
