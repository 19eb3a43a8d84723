/*
 * WCF update-server contract keyed by project name; UpdateChecker parses the returned map string
 * into a hash table.
 */
using System.ServiceModel;

namespace EvroRix.Updater.Classes
{
    [ServiceContract]
    public interface IUpdateService
    {
        [OperationContract]
        byte[] GetUpdateHash(string project);

        [OperationContract]
        string GetUpdateInfo(string project);

        [OperationContract]
        string GetUpdateMap(string project);
    }
}
