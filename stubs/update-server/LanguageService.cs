// Stand-in for the real language service (not available here), reading languages/<id>.txt:
// the language's name on the first line, then <project>.<key>=<value> lines.
using System;
using System.IO;
using System.Linq;
using language.LanguageService;

namespace Stubs
{
    public partial class UpdateServerService : ILanguageService
    {
        private static string LanguagesPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "languages");

        public Language[] GetLanguageList()
        {
            return Directory.GetFiles(LanguagesPath, "*.txt")
                .Select(path => new Language
                {
                    Id = int.Parse(Path.GetFileNameWithoutExtension(path)),
                    Name = File.ReadLines(path).First()
                })
                .ToArray();
        }

        public string GetInterfaceStrings(int languageId, string project)
        {
            var prefix = project + ".";
            var lines = File.ReadLines(Path.Combine(LanguagesPath, languageId + ".txt"))
                .Where(line => line.StartsWith(prefix))
                .Select(line => line.Substring(prefix.Length));
            return string.Join("\n", lines);
        }
    }
}
