namespace EvmeRen.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MailAddress
        {
            get { return ((string)(this["MailAddress"])); }
            set { this["MailAddress"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("app.evvonia.link")]
        public string ApiHost
        {
            get { return ((string)(this["ApiHost"])); }
            set { this["ApiHost"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("169.254.10.1")]
        public string UsbDeviceAddress
        {
            get { return ((string)(this["UsbDeviceAddress"])); }
            set { this["UsbDeviceAddress"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255.255.255.255")]
        public string SearchAddress
        {
            get { return ((string)(this["SearchAddress"])); }
            set { this["SearchAddress"] = value; }
        }
    }
}
