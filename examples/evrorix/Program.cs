using System;
using System.Linq;
using EvroRix.Localization;
using EvroRix.Updater.Classes;

namespace EvroRixExample
{
    /// <summary>
    /// Does with EvroRix what SatteliteApp does at start-up: checks a folder for an update, then
    /// initialises the localization (App.InitLocalization, with the first offered language or the
    /// one given instead of the WPF dialog) and prints the app's strings.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: EvroRixExample.exe <app folder> <device serial> [language id]");
                return 1;
            }

            if (UpdateApp.UseInternet)
            {
                Console.WriteLine("Update needed: " + new UpdateChecker(args[0], "satellite").IsUpdateNeed());
            }
            else
            {
                Console.WriteLine("Update server unreachable: no update check");
            }

            LanguageEncrypt.EncryptionSalt = args[1];
            Language.MergedProjects.Add(LanguageProject.Satellite);
            if (!Language.LoadDefaultLanguage())
            {
                if (!Language.UseInternet)
                {
                    Console.WriteLine("Language needs to be downloaded. Check internet connection and try again");
                    return 1;
                }
                var languageId = args.Length > 2 ? int.Parse(args[2]) : Language.GetLanguageList().First().Id;
                Language.DownloadLanguage(languageId);
                Language.MakeDefaultLanguage(languageId);
            }

            Console.WriteLine("Language: " + Language.CurrentLanguage);
            foreach (var key in new[] { "AppTitle", "CloseButton", "Status_Disconnected", "Status_Ready", "Status_Scanning", "Status_Bioinductor" })
            {
                Console.WriteLine(key + " = " + Language.GetInterfaceString(key));
            }
            return 0;
        }
    }
}
