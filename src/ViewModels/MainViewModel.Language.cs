using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using FidoKeyManager.Components;
using FidoKeyManager.Models;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel
    {
        public static string[] Languages { get; set; } = ["EN", "CN", "JP", "ES"];  // Available Languages
        public static string CurrentCulture => CultureInfo.CurrentUICulture.Name; // Current Culture

        /// <summary>
        /// Only a real change triggers a culture switch; assigning the current value again does
        /// nothing.
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (_selectedLanguage != value)
                {
                    _selectedLanguage = value;
                    OnLanguageChange();
                }
            }
        }

        // Check whether the culture is supported
        public static bool IsCultureSupported(string culture)
        {
            return new[] { "en-US", "zh-CN", "ja-JP", "es-ES" }.Contains(culture);
        }

        // Map culture code to language
        public static string CultureCodeToLanguage(string cultureCode)
        {
            // Any culture outside the four supported ones maps to "EN".
            return cultureCode switch
            {
                "en-US" => "EN",
                "zh-CN" => "CN",
                "ja-JP" => "JP",
                "es-ES" => "ES",
                _ => "EN"
            };
        }

        // Map language to culture code
        public static string LanguageToCultureCode(string language)
        {
            // Unrecognised codes fall back to "en-US".
            return language switch
            {
                "US" => "en-US",
                "CN" => "zh-CN",
                "JP" => "ja-JP",
                "ES" => "es-ES",
                _ => "en-US"
            };
        }

        // Initialize language
        public void InitLanguage()
        {
            // When the current culture is one of the four supported ones, the round trip yields
            // the same code and RestartWithNewLanguage exits without saving.
            var cultureCode = CurrentCulture;
            SelectedLanguage = CultureCodeToLanguage(cultureCode);
        }

        // On language change, switch to the new culture
        public void OnLanguageChange()
        {
            var cultureCode = LanguageToCultureCode(SelectedLanguage);
            RestartWithNewLanguage(cultureCode);
        }

        // Save and apply the new culture
        private void RestartWithNewLanguage(string cultureCode)
        {
            // The save below must come before ApplyCulture, which reads the culture back from
            // config rather than taking this argument.
            if (cultureCode == CurrentCulture) return;

            // Save new culture to config
            Config.Save("Culture", cultureCode);

            // Apply new culture
            ApplyCulture();

            // Notify language change
            NotifyLanguageChange();
        }

        // Notify language change
        private void NotifyLanguageChange()
        {
            // Properties whose text comes from Resources are raised again so bindings reread them
            // under the new UI culture.
            OnPropertyChanged(nameof(SelectedLanguage));
            UpdateNavItemsContent();
            OnPropertyChanged(nameof(NavigationTitle));
            UpdateResourcesPinPage();
            UpdateResourcesFingerprintPage();
            UpdateResourcesOtpPage();
            UpdateResourcesCredMgmtPage();
            UpdateResourcesPkiPage();
            TranslationSource.Instance.Refresh();
        }

        // Apply culture from config
        public static void ApplyCulture()
        {
            // Load culture from config
            var cultureCode = Config.Load("Culture");

            // An empty setting keeps the OS culture when it is supported; otherwise English is
            // forced.
            if (cultureCode == "")
            {
                // Config.Culture is empty, use OS's culture as default
                if (IsCultureSupported(CurrentCulture)) return;

                // OS's culture is not supported, use en-US

                cultureCode = "en-US";
            }

            // A name CultureInfo does not recognise throws CultureNotFoundException here.
            var culture = new CultureInfo(cultureCode);

            // Set new culture
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // The process-wide defaults apply to threads that have no culture of their own set,
            // not only the current one.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
