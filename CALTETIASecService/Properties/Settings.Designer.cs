namespace CALTETIASecService.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator",
        "16.5.0.0")]
    public sealed class Settings : global::System.Configuration
        .ApplicationSettingsBase
    {
        public Settings() { }
        private static Settings defaultInstance =
            ((Settings)(global::System.Configuration.ApplicationSettingsBase
                .Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsTraceLogActive
        {
            get
            {
                return ((bool)(this["IsTraceLogActive"]));
            }
            set
            {
                this["IsTraceLogActive"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsDebugLogActive
        {
            get
            {
                return ((bool)(this["IsDebugLogActive"]));
            }
            set
            {
                this["IsDebugLogActive"] = value;
            }
        }
    }
}
