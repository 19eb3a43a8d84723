// Stand-in for the real update server at http://update.cyvotro.example/ (not available here).
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using EvroRix.Updater.Classes;
using language.LanguageService;

namespace Stubs
{
    /// <summary>
    /// Publishes an application folder as the project's update and serves it on one ServiceHost.
    /// Another endpoint is one more AddServiceEndpoint line in Start, its contract implemented by UpdateServerService.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        public const string BaseAddress = "http://update.cyvotro.example/";

        private readonly string AppFolder;
        private readonly UpdateServerService Service;
        private ServiceHost Host;

        public UpdateServer(string appFolder, string project, string updaterPath = null)
        {
            AppFolder = appFolder;
            Service = new UpdateServerService
            {
                Project = project,
                DataPath = Path.Combine(Path.GetTempPath(), "cyvotro-update-server"),
                UpdaterPath = updaterPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe")
            };
        }

        public void Start()
        {
            var projectPath = Path.Combine(Service.DataPath, Service.Project);
            Directory.CreateDirectory(projectPath);
            var table = UpdateHashTable.TableFromDirectory(AppFolder);
            table.MakeCompressedDirectory(projectPath);
            table.MakeMapFile(Service.MapPath);

            Host = new ServiceHost(Service, new Uri(BaseAddress));
            Host.AddServiceEndpoint(typeof(IUpdateService), new BasicHttpBinding(), "UpdateService.svc");
            Host.AddServiceEndpoint(typeof(ILanguageService), new BasicHttpBinding(), "LanguageService.svc");
            // The root address answers with the host's help page, enough for UpdateApp.UseInternet.
            Host.AddServiceEndpoint(typeof(IDataService), new WebHttpBinding(), "").EndpointBehaviors.Add(new WebHttpBehavior());
            Host.Open();
        }

        public void Stop()
        {
            Host?.Close();
            Host = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var server = new UpdateServer(args[0], args[1], args.Length > 2 ? args[2] : null))
            {
                server.Start();
                Console.WriteLine($"Serving {args[0]} as project {args[1]} at {UpdateServer.BaseAddress}; Enter stops.");
                Console.ReadLine();
            }
        }
    }
}
