/*
 * Settings and control for building a diagnostic package. Setting and SetSetting read and change
 * the switch for each DiagCat, the switches are exported and applied as XML, and SaveToRegistry
 * persists them. RequestPackage asks for a package of one DiagType at a path, Progress reports its
 * stage and CancelPackage stops it.
 */
using System;
using System.Xml;
namespace DALTALIX.Diagnostics
{
    public interface IDiagSettings
    {
        /// <summary>
        /// Configurable maximum amount of time generically allowed to supply required
        /// information to a diag package.
        /// </summary>
        int MaxTimeout { get; }
        bool KeepTemporaries { get; set; }
        bool Setting(DiagCat cat);
        void SetSetting(DiagCat cat, bool bEnabled);
        void SettingsDoc(out XmlDocument doc);
        void ApplySettingsDoc(string xml);
        void SaveToRegistry();
        Progress Progress { get; }
        void RequestPackage(DiagType dType, string destPath);
        void CancelPackage();
    }
}
