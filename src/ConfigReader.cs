using System.Configuration;

namespace ConfigReader
{
    /// <summary>
    /// Reads the running program's config file (DorriRia.exe.config).
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// The named connection string, or "" when it is absent.
        /// </summary>
        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[strName];
            return connectionString == null ? "" : connectionString.ConnectionString;
        }

        /// <summary>
        /// The appSetting of that key, or strDefault when it is absent.
        /// </summary>
        public static string fnReadWebConfigData(string strKey, string strDefault)
        {
            return ConfigurationManager.AppSettings[strKey] ?? strDefault;
        }
    }
}
