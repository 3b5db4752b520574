/*
 * Switches the application's language: one method swaps in the language resource dictionary, the
 * other picks a culture from the supported list and applies it. Each enum member carries the
 * culture name used for matching.
 */
using MelteRex.Cultures;
using MelteRex.Helpers;
using MelteRex.UI.Dialogs;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace MelteRex.UI
{
    public class LanguageManager
    {
        public enum LanguageCountryCode
        {
            [EnumMember(Value = "Device")]
            Device,
            [EnumMember(Value = "en-US")]
            enUS,
            [EnumMember(Value = "sv-SE")]
            svSE,
        }
        private static Uri LanguageDictUri = new Uri(@".\Resource\Language.xaml", UriKind.Relative);                

        public static void LoadResources()
        {
            var languageDictionary = Application.LoadComponent(LanguageDictUri) as ResourceDictionary;
            // Replaces the first merged dictionary, so one must already be present at index 0.
            Application.Current.Resources.MergedDictionaries[0] = languageDictionary;
        }
        public static void LoadLanguage(LanguageCountryCode code = LanguageCountryCode.Device)
        {
            // Device matches the installed OS UI culture name, while other codes match their
            // EnumMember value, such as sv-SE; Find yields null when nothing matches, and that
            // null goes to ChangeCulture.
            CultureResources.ChangeCulture(CultureResources.SupportedCultures.Find(x =>
                code.Equals(LanguageCountryCode.Device) ? 
                x.Name == CultureInfo.InstalledUICulture.Name : 
                x.Name == EnumHelper.GetAttributeOfType<EnumMemberAttribute>(code).Value
            ));
        }

        private static LanguageManager instance;

    }
}
