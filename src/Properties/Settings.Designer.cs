namespace Device_Controller.Properties
{
    /// <summary>
    /// SmartCardReader names the chip reader (a prefix of its name is enough). Empty, the default,
    /// leaves the EMV steps out. Set it in App.config under applicationSettings.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SmartCardReader
        {
            get { return ((string)(this["SmartCardReader"])); }
        }
    }
}
