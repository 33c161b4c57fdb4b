/*
 * Serves application-scoped service addresses through one shared, synchronized instance. Each
 * property reads its value by name from the settings store, and when the configuration supplies no
 * value it falls back to the value given in its DefaultSettingValue attribute. Application scope
 * leaves every property read-only, so none of them has a setter.
 */
namespace FenbeRio.Properties
{
    /// <summary>
    /// The addresses of the services the library talks to.
    /// </summary>
    public sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance in a thread-safe wrapper, so callers on different
        /// threads read through one shared object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Marked as a web-service address setting; Program reads it and hands it to the licence
        /// service before calling Validate.
        /// </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [System.Configuration.SpecialSettingAttribute(System.Configuration.SpecialSetting.WebServiceUrl)]
        [System.Configuration.DefaultSettingValueAttribute("http://localhost:48731/ValidateNorvavexPlus.asmx")]
        public string PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus
        {
            get { return ((string)(this["PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus"])); }
        }

        /// <summary>
        /// Box download address; {0} is the sign-in token, {1} the file id.
        /// </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [System.Configuration.DefaultSettingValueAttribute("http://localhost:48733/api/1.0/download/{0}/{1}")]
        public string BoxDownloadUrl
        {
            get { return ((string)(this["BoxDownloadUrl"])); }
        }

        /// <summary>
        /// JoukuuUtility.GetNewBNToken posts the login and password form to this address and takes
        /// the whole response body, read as UTF-8, as the new token.
        /// </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        [System.Configuration.DefaultSettingValueAttribute("http://localhost:48733/api/1.0/auth")]
        public string BoxSignInUrl
        {
            get { return ((string)(this["BoxSignInUrl"])); }
        }
    }
}
