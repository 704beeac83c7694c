namespace EvveLor
{
    /// <summary>
    /// Connection strings for the databases on the server that db.conf names.
    /// </summary>
    public static class ConnectionStringApi
    {
        public static string GetDotNetConnectionString(string dbName)
        {
            // Databases are also opened before Service.Run sets Service.Config (the log writer).
            Config config = Service.Config ?? new Config(new string[0]);
            return $"Data Source={config.DbServer};Initial Catalog={dbName};Integrated Security=True";
        }
    }
}
