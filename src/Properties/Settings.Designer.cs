using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ComfyBridge.Properties
{
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.11.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("0")]
        public int ComfyUIProcessID
        {
            get
            {
                return (int)this["ComfyUIProcessID"];
            }
            set
            {
                this["ComfyUIProcessID"] = value;
            }
        }
    }
}
