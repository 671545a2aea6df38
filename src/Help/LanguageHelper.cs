/*
 * Looks up UI strings in XAML resource dictionaries compiled into the PrintSetup assembly.
 * LangRdTrans maps the configured language code and UI culture name to a dictionary file name, and
 * GetValue loads that file, falling back to en-US when loading fails.
 */
using PrintSetup.Common;
using System;
using System.Linq;
using System.Windows;

using System.Collections.Generic;

namespace PrintSetup.Help
{
    public class LanguageHelper
    {
        /// <summary>
        /// Specific cultures that a bare language code can map to. Matching compares the part
        /// before the hyphen, and the first entry that matches wins.
        /// </summary>
        public static List<string> InnerLanguagesList = new List<string>() { "vi-VN", "tr-TR", "th-TH", "ru-RU", "pt-PT", "ko-KR", "ja-JP", "it-IT", "id-ID", "hi-IN", "fr-FR", "es-ES", "en-US", "de-DE", "bn-BD", "ar-SA" };
        /// <summary>
        /// A new ResourceDictionary is loaded on every call, with no caching. A key that is not
        /// found returns "", not null.
        /// </summary>
        public static string GetValue(string key)
        {
            ResourceDictionary rd;
            rd = new ResourceDictionary();
            try
            {
                var langcode = SetupInfo.Current.LangCode;
                var langname = SetupInfo.Current.UICulture_Name;
                var currentInfo = LangRdTrans(langcode, langname);
                rd.Source = new Uri("pack://application:,,,/PrintSetup;component/Lang/" + currentInfo + ".xaml", UriKind.RelativeOrAbsolute);
            }
            catch
            {
                // Setting Source throws when the chosen culture has no compiled dictionary, and
                // en-US is used in that case.
                rd.Source = new Uri("pack://application:,,,/PrintSetup;component/Lang/en-US.xaml", UriKind.RelativeOrAbsolute);
            }
            foreach (var rdKey in rd.Keys)
            {
                if (rdKey.ToString() == key)
                {
                    return rd[key].ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Examples: ("zh","zh-TW") gives "zh-Hant". ("zh","zh-CN") gives "zh-CN". ("fr","fr-CA")
        /// gives "fr-FR". An unlisted code such as "sv" gives "en-US". An empty code returns
        /// langName unchanged.
        /// </summary>
        public static string LangRdTrans(string langCode, string langName)
        {
            try
            {
                if (!string.IsNullOrEmpty(langCode))
                {
                    if (langCode == "zh")
                    {
                        if (langName == "zh-HK" || langName == "zh-MO" || langName == "zh-TW"
                            ) { return "zh-Hant"; }
                        return langName;
                    }

                    return InnerLanguagesList.FirstOrDefault(code => code.Split('-')[0] == langCode) ?? "en-US";
                }
                return langName;
            }
            catch (Exception)
            {
                return "en-US";
            }
        }
    }
}
