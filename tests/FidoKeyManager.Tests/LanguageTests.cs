/*
 * Switches the saved culture to each supported language and checks that the localized resource
 * strings follow it. The test writes the Culture setting through Config, applies it with
 * MainViewModel.ApplyCulture and then reads Resources. The finally block puts back the prior state
 * of config.xml and all four culture properties it changed.
 */
using System.Globalization;
using FidoKeyManager.Components;
using FidoKeyManager.Properties;
using FidoKeyManager.ViewModels;

namespace FidoKeyManager.Tests;

/// <summary>
/// Parallel runs are disabled because the test changes process-wide default cultures and a
/// config.xml in the working directory.
/// </summary>
[CollectionDefinition(nameof(CultureCollection), DisableParallelization = true)]
public class CultureCollection { }

[Collection(nameof(CultureCollection))]
public class LanguageTests
{
    [Theory]
    [InlineData("EN", "Cancel")]
    [InlineData("CN", "取消")]
    [InlineData("JP", "キャンセル")]
    [InlineData("ES", "Cancelar")]
    public void ChosenLanguageShowsItsOwnTexts(string language, string cancel)
    {
        // Whether the file existed decides the cleanup: either the old value is saved back or the
        // file the test wrote is deleted.
        var hadConfig = File.Exists("config.xml");
        var saved = Config.Load("Culture");
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        var (defaultCulture, defaultUiCulture) = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        try
        {
            Config.Save("Culture", MainViewModel.LanguageToCultureCode(language));
            MainViewModel.ApplyCulture();

            // Split counts pieces, which is one more than the number of underscores, so 2, 3 and 2
            // mean one, two and one placeholder in each translation.
            Assert.Equal(cancel, Resources.Cancel);
            // The callers index the pieces between the '_' placeholders.
            Assert.Equal(new[] { 2, 3, 2 },
                new[] { Resources.To_Characters, Resources.PINLengthMustBe_To_Characters, Resources.RetriesLeft }
                    .Select(text => text.Split('_').Length));
        }
        finally
        {
            if (hadConfig) Config.Save("Culture", saved);
            else File.Delete("config.xml");
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (defaultCulture, defaultUiCulture);
        }
    }
}
