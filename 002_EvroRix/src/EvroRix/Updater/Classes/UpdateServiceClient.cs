using System.ServiceModel;
using System.ServiceModel.Channels;

namespace EvroRix.Updater.Classes
{
    /// <summary>
    /// Client of the update service; UpdateChecker builds it with its own binding and address.
    /// </summary>
    public class UpdateServiceClient : ClientBase<IUpdateService>, IUpdateService
    {
        public UpdateServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public byte[] GetUpdateHash(string project)
        {
            return Channel.GetUpdateHash(project);
        }

        public string GetUpdateInfo(string project)
        {
            return Channel.GetUpdateInfo(project);
        }

        public string GetUpdateMap(string project)
        {
            return Channel.GetUpdateMap(project);
        }
    }
}
