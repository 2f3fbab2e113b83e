// Stand-in for the CommonUtils library: the settings of the running program's config file.
using System.Configuration;

namespace CommonUtils.Managers
{
    public static class ConfigManager
    {
        /// <summary>
        /// 读取配置，没有时返回null
        /// </summary>
        public static string Read(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 保存配置到当前程序的配置文件
        /// </summary>
        public static void Set(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
