/*
 * Keeps the interface strings of the chosen language in memory and manages their stored, encrypted
 * copies. The default language id is stored as plain text in a file named default.
 * LoadDefaultLanguage reads that id, decrypts the language's file through ReadLanguage, and turns
 * its key=value lines into the lookup behind GetInterfaceString and UpdateInterfaceDictioanary.
 * LanguageEncrypt.EncryptionSalt must be set before any language file is written or read, and
 * MergedProjects must be filled before DownloadLanguage. GetLanguageList falls back to the stored
 * files when the service call throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using EvroRix.Updater.Classes;
using language.LanguageService;
using LanguageInfo = language.LanguageService.Language;

namespace EvroRix.Localization
{
    /// <summary>
    /// Interface language of the application. Languages are downloaded from the language service
    /// and stored one file each, encrypted by LanguageEncrypt; one of them is the default.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// If this list is empty, DownloadLanguage stores a file holding only the name line.
        /// </summary>
        public static List<LanguageProject> MergedProjects { get; } = new List<LanguageProject>();

        public static LanguageInfo CurrentLanguage { get; private set; }

        public static bool UseInternet => UpdateApp.UseInternet;

        /// <summary>
        /// Replaced as a whole on each successful load, never merged. It stays empty until then, so
        /// every lookup returns its own key.
        /// </summary>
        private static Dictionary<string, string> InterfaceStrings { get; set; } = new Dictionary<string, string>();

        private static string LanguagesPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cyvotro corporate", "Languages");

        private static string DefaultLanguagePath => Path.Combine(LanguagesPath, "default");

        /// <summary>
        /// Id 7, for example, gives 7.lng in LanguagesPath.
        /// </summary>
        private static string LanguagePath(int languageId) => Path.Combine(LanguagesPath, languageId + ".lng");

        /// <summary>
        /// Each read builds a new client, which the callers dispose through using.
        /// </summary>
        private static LanguageServiceClient Client
        {
            get
            {
                var binding = new BasicHttpBinding();
                var endpoint = new EndpointAddress("http://update.cyvotro.example/LanguageService.svc");
                // Raises the message and string limits to 10485760 bytes (10 MiB) so that large
                // string sets fit.
                binding.MaxBufferPoolSize = 10485760;
                binding.MaxBufferSize = 10485760;
                binding.MaxReceivedMessageSize = 10485760;
                binding.ReaderQuotas.MaxStringContentLength = 10485760;
                return new LanguageServiceClient(binding, endpoint);
            }
        }

        /// <summary>
        /// Loads the default language; false when there is none, its file is missing or it does
        /// not decrypt with the current salt.
        /// </summary>
        public static bool LoadDefaultLanguage()
        {
            if (!File.Exists(DefaultLanguagePath))
            {
                return false;
            }
            // int.Parse throws on content that is not a plain integer, and nothing here catches
            // it.
            var languageId = int.Parse(File.ReadAllText(DefaultLanguagePath));
            var lines = ReadLanguage(languageId);
            if (lines == null)
            {
                return false;
            }
            var strings = new Dictionary<string, string>();
            // Skips the name line and splits each line at its first '=' only, so "A=b=c" gives key
            // A with value "b=c". Lines without '=' are dropped, and a repeated key keeps its last
            // value.
            foreach (var parts in lines.Skip(1).Select(line => line.Split(new[] { '=' }, 2)).Where(parts => parts.Length == 2))
            {
                strings[parts[0]] = parts[1];
            }
            // Set only after decryption succeeded, so a failed load leaves the previous language
            // in place.
            CurrentLanguage = new LanguageInfo { Id = languageId, Name = lines[0] };
            InterfaceStrings = strings;
            return true;
        }

        /// <summary>
        /// Lets the user pick a language; null when nothing is picked.
        /// </summary>
        public static LanguageInfo Ask()
        {
            var list = new ListBox { ItemsSource = GetLanguageList(), Margin = new Thickness(10) };
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(10) };
            var panel = new DockPanel();
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            panel.Children.Add(list);
            var window = new Window
            {
                Title = "Language",
                Width = 300,
                Height = 300,
                Content = panel,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // Setting DialogResult closes the modal window. OK with nothing selected sets it to
            // false, so Ask returns null.
            ok.Click += (sender, e) => window.DialogResult = list.SelectedItem != null;
            return window.ShowDialog() == true ? (LanguageInfo)list.SelectedItem : null;
        }

        /// <summary>
        /// Fetches the strings of every merged project and stores them with the language's name.
        /// </summary>
        public static void DownloadLanguage(int languageId)
        {
            using (var client = Client)
            {
                // First throws if the service no longer lists this id.
                var name = client.GetLanguageList().First(item => item.Id == languageId).Name;
                // The query is lazy: each project's call runs while string.Join enumerates it,
                // which happens still inside the using block.
                var strings = MergedProjects.Select(project => client.GetInterfaceStrings(languageId, project.ToString()));
                Directory.CreateDirectory(LanguagesPath);
                // The name goes on the first line, followed by each project's lines. ReadLanguage
                // splits this back on line breaks.
                File.WriteAllBytes(LanguagePath(languageId), LanguageEncrypt.Encrypt(name + "\n" + string.Join("\n", strings)));
            }
        }

        public static void MakeDefaultLanguage(int languageId)
        {
            Directory.CreateDirectory(LanguagesPath);
            // The id is written before loading. If the language file is missing, the id stays
            // written and the false result of LoadDefaultLanguage is ignored.
            File.WriteAllText(DefaultLanguagePath, languageId.ToString());
            LoadDefaultLanguage();
        }

        public static void UpdateInterfaceDictioanary(ResourceDictionary resources)
        {
            foreach (var item in InterfaceStrings)
            {
                // Overwrites existing keys. Resource keys the language lacks keep their old
                // values.
                resources[item.Key] = item.Value;
            }
        }

        public static string GetInterfaceString(string key)
        {
            // A missing key is returned as itself, so callers always get a string.
            return InterfaceStrings.TryGetValue(key, out var value) ? value : key;
        }

        /// <summary>
        /// Languages of the service, or the downloaded ones when it cannot be reached.
        /// </summary>
        public static LanguageInfo[] GetLanguageList()
        {
            try
            {
                using (var client = Client)
                {
                    return client.GetLanguageList();
                }
            }
            catch (Exception)
            {
                // Any exception from the service lands here. Without a languages folder the list
                // is empty.
                if (!Directory.Exists(LanguagesPath))
                {
                    return new LanguageInfo[0];
                }
                // A .lng file name that is not an integer makes int.Parse throw out of this catch
                // block. Files that fail to decrypt are left out.
                return Directory.EnumerateFiles(LanguagesPath, "*.lng")
                    .Select(path => int.Parse(Path.GetFileNameWithoutExtension(path)))
                    .Select(languageId => new { Id = languageId, Lines = ReadLanguage(languageId) })
                    .Where(item => item.Lines != null)
                    .Select(item => new LanguageInfo { Id = item.Id, Name = item.Lines[0] })
                    .ToArray();
            }
        }

        /// <summary>
        /// Lines of a stored language, the first its name; null when missing or not decrypting.
        /// </summary>
        private static string[] ReadLanguage(int languageId)
        {
            if (!File.Exists(LanguagePath(languageId)))
            {
                return null;
            }
            try
            {
                // A wrong salt normally fails the padding check and yields null.
                // RemoveEmptyEntries also drops the empty piece between "\r" and "\n".
                return LanguageEncrypt.Decrypt(File.ReadAllBytes(LanguagePath(languageId)))
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
