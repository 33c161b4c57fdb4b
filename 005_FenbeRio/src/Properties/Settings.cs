namespace FenbeRio.Properties
{
    /// <summary>
    /// The addresses of the services the library talks to.
    /// </summary>
    public sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSettingAttribute()]
        [System.Configuration.SpecialSettingAttribute(System.Configuration.SpecialSetting.WebServiceUrl)]
        [System.Configuration.DefaultSettingValueAttribute("http://localhost:48731/ValidateNorvavexPlus.asmx")]
        public string PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus
        {
            get { return ((string)(this["PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus"])); }
        }
    }
}
