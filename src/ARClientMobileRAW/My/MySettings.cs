namespace ARClientMobileRAW.My
{
	// Dieses Pattern ermöglicht die Behandlung bestimmter Ereignisse für Einstellungen innerhalb des Settings-Klasse:
	//  
	// Das Ereignis "SettingChanging" wird vor der Änderung eines Einstellungswerts ausgelöst.
	// Das Ereignis "PropertyChanged" wird nach der Änderung eines Einstellungswerts ausgelöst.
	// Das Ereignis "SettingsLoaded" wird nach dem Laden von Einstellungswerten ausgelöst.
	// Das Ereignis "SettingsSaving" wird vor dem Speichern von Einstellungswerten ausgelöst.
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal sealed class MySettings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, created when the type is first used and wrapped by
        /// SettingsBase.Synchronized so that access from several threads is synchronized. Default
        /// always returns this instance.
        /// </summary>
        private static MySettings defaultInstance = ((MySettings)(global::System.Configuration.SettingsBase.Synchronized(new MySettings())));

        public static MySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
