/*
 * Follows the diagnostic settings pattern for TestCat switches, but RequestPackage takes no type
 * or path and there is no cancel member.
 */
using System;
using System.Xml;
namespace DALTALIX.Diagnostics
{
    public interface ITestSettings
    {
        bool Setting(TestCat cat);
        void SetSetting(TestCat cat, bool bEnabled);
        void SettingsDoc(out XmlDocument doc);
        void ApplySettingsDoc(string xml);
        void SaveToRegistry();
        Progress Progress { get; }
        void RequestPackage();
    }
}
