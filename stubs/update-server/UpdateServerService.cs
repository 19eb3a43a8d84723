// Stand-in for the real update server's services (not available here).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using EvroRix.Updater.Classes;

namespace Stubs
{
    /// <summary>
    /// Files under data/: data/&lt;project&gt;/update/&lt;file&gt; and data/Updater.exe.
    /// </summary>
    [ServiceContract]
    public interface IDataService
    {
        [OperationContract, WebGet(UriTemplate = "data/{*path}")]
        Stream GetData(string path);
    }

    /// <summary>
    /// One instance serves every contract of the host, for the one project it was started with.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public partial class UpdateServerService : IUpdateService, IDataService
    {
        public string Project { get; set; }
        public string DataPath { get; set; }
        public string UpdaterPath { get; set; }
        public string MapPath => Path.Combine(DataPath, Project, "update.map");

        public byte[] GetUpdateHash(string project)
        {
            return HashHelper.ComputeHash(MapPath).ToArray();
        }

        public string GetUpdateInfo(string project)
        {
            return $"{Project}: {File.ReadAllLines(MapPath).Length} files";
        }

        public string GetUpdateMap(string project)
        {
            return File.ReadAllText(MapPath);
        }

        public Stream GetData(string path)
        {
            // Mono binds the whole path (with "data/") to a wildcard variable, so take the wildcard's segments.
            path = string.Join("/", WebOperationContext.Current.IncomingRequest.UriTemplateMatch.WildcardPathSegments);
            Console.WriteLine("GET data/" + path);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";
            return File.OpenRead(path == "Updater.exe" ? UpdaterPath : Path.Combine(DataPath, path));
        }
    }
}
