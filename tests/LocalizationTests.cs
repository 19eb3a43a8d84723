/*
 * Exercises the localization library against the shared update server fixture: downloading
 * languages into the per-user Languages folder, making one the default, reading interface strings,
 * and listing languages. The constructor deletes that folder so each test starts with nothing
 * downloaded. It also sets the encryption salt and adds the Satellite project to the static
 * MergedProjects only if it is missing, since the constructor runs once per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EvroRix.Localization;
using Xunit;

namespace Tests
{
    [Collection("UpdateServer")]
    public class LocalizationTests
    {
        readonly UpdateServerFixture Fixture;
        readonly string LanguagesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvotro corporate", "Languages");

        public LocalizationTests(UpdateServerFixture fixture)
        {
            Fixture = fixture;
            if (Directory.Exists(LanguagesPath))
            {
                Directory.Delete(LanguagesPath, true);
            }
            LanguageEncrypt.EncryptionSalt = "SERIAL-1";
            if (!Language.MergedProjects.Contains(LanguageProject.Satellite))
            {
                Language.MergedProjects.Add(LanguageProject.Satellite);
            }
        }

        [Fact]
        public void DownloadedLanguageBecomesDefaultAndSwitches()
        {
            // Nothing is downloaded yet, so there is no default language to load.
            Assert.False(Language.LoadDefaultLanguage());
            Language.DownloadLanguage(1);
            Language.MakeDefaultLanguage(1);
            Assert.Equal("English", Language.CurrentLanguage.Name);
            Assert.Equal("Close", Language.GetInterfaceString("CloseButton"));
            // An unknown key comes back as the key itself.
            Assert.Equal("NoSuchKey", Language.GetInterfaceString("NoSuchKey"));
            // The saved 1.lng does not hold this string as plain UTF-8 text.
            Assert.DoesNotContain("Satellite not connected", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(LanguagesPath, "1.lng"))));

            Language.DownloadLanguage(2);
            Language.MakeDefaultLanguage(2);
            Assert.Equal(2, Language.CurrentLanguage.Id);
            Assert.Equal("Закрыть", Language.GetInterfaceString("CloseButton"));
            Assert.True(Language.LoadDefaultLanguage());
            // The stored default loads only under the salt it was saved with: SERIAL-1 works,
            // SERIAL-2 fails.
            LanguageEncrypt.EncryptionSalt = "SERIAL-2";
            Assert.False(Language.LoadDefaultLanguage());
        }

        [Fact]
        public void LanguageListFallsBackToDownloadedLanguages()
        {
            Assert.Equal(new[] { "English", "Русский" }, Language.GetLanguageList().Select(l => l.ToString()).OrderBy(n => n));
            Language.DownloadLanguage(2);
            // With the server stopped, the list falls back to the one downloaded language. The
            // finally block restarts the server so later tests in the collection still reach it.
            Fixture.Server.Stop();
            try
            {
                Assert.Equal(new[] { "Русский" }, Language.GetLanguageList().Select(l => l.Name));
            }
            finally
            {
                Fixture.Server.Start();
            }
        }
    }
}
