using System.Diagnostics;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

namespace Get.Plugin.Fitness1C.Properties
{
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.4.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [DebuggerNonUserCode]
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://203.0.113.10:34560")]
        public string BaseURL => (string)this["BaseURL"];

        [DebuggerNonUserCode]
        [ApplicationScopedSetting]
        [DefaultSettingValue("api_user")]
        public string BasicAuthUser => (string)this["BasicAuthUser"];

        [DefaultSettingValue("<password>")]
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        public string BasicAuthPass => (string)this["BasicAuthPass"];

        [DefaultSettingValue("<pin>")]
        [DebuggerNonUserCode]
        [ApplicationScopedSetting]
        public string UserPin => (string)this["UserPin"];
    }
}
