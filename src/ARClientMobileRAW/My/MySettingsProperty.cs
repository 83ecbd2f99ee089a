/*
 * Exposes the shared, synchronized MySettings.Default instance through a static Settings property,
 * so both paths return the same object.
 */
namespace ARClientMobileRAW.My
{
    [global::Microsoft.VisualBasic.HideModuleName()]
	[global::System.Diagnostics.DebuggerNonUserCode()]
    internal sealed class MySettingsProperty
    {
        [global::System.ComponentModel.Design.HelpKeywordAttribute("My.Settings")]
        internal static global::ARClientMobileRAW.My.MySettings Settings
        {
            get
            {
                return global::ARClientMobileRAW.My.MySettings.Default;
            }
        }
    }
}
