namespace Instalace
{
    /// <summary>
    /// SQL Server edition chosen in FormVyberSql. None means no choice was made.
    /// </summary>
    public enum SqlEdiceEnum
    {
        None,
        SQL2019_64
    }
}
