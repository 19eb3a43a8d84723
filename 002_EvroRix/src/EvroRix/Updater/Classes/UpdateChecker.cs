/*
 * Decides whether a project needs updating by comparing two file-hash maps: one fetched from the
 * update service and one built by hashing the files under a local folder. The service client, the
 * remote map, the remote hash and the local map are each created on first access and then cached
 * for the life of the instance. A new UpdateChecker is therefore needed to see fresh data. GetDiff
 * reads both maps, and IsUpdateNeed only checks whether that diff is empty.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;

namespace EvroRix.Updater.Classes
{
    public class UpdateChecker
    {
        public UpdateChecker(string path, string project)
        {
            Path = path;
            Project = project;
        }

        public string Project { get; private set; }
        public string Path { get; private set; }

        private UpdateServiceClient UpdateClientInternal;
        public UpdateServiceClient UpdateClient
        {
            get
            {
                if (UpdateClientInternal == null)
                {
                    // The binding's message, buffer and string limits are raised to 10 MiB so that
                    // a large map string fits in one reply.
                    var binding = new BasicHttpBinding();
                    var endpoint = new EndpointAddress("http://update.cyvotro.example/UpdateService.svc");
                    binding.MaxBufferPoolSize = 10485760;
                    binding.MaxBufferSize = 10485760;
                    binding.MaxReceivedMessageSize = 10485760;
                    binding.ReaderQuotas.MaxStringContentLength = 10485760;
                    UpdateClientInternal = new UpdateServiceClient(binding, endpoint);
                }
                return UpdateClientInternal;
            }
        }

        public bool IsUpdateNeed()
        {
            // Recomputes the diff on every call, although the maps themselves stay cached.
            return GetDiff().Items.Values.Count > 0;
        }

        /// <summary>
        /// Returns the web entries whose key is missing locally or whose original hash differs, and
        /// does not report local-only files. Example: the web map has a.dll and b.dll, and the
        /// local folder has a.dll with a different hash plus c.dll. The diff then holds a.dll and
        /// b.dll.
        /// </summary>
        public UpdateHashTable GetDiff()
        {
            var comparer = new ByteArrayComparer();
            var result = new UpdateHashTable();
            foreach (var item in WebTable.Items)
            {
                if (!LocalTable.Items.ContainsKey(item.Key))
                {
                    result.Items.Add(item.Key, item.Value);
                }
                else
                {
                    var localItem = LocalTable.Items[item.Key];
                    var webItem = item.Value;
                    var localHash = localItem.OriginalHash;
                    var webHash = webItem.OriginalHash;
                    if (comparer.Compare(localHash, webHash) != 0)
                    {
                        result.Items.Add(item.Key, item.Value);
                    }
                }
            }

            return result;
        }

        private IEnumerable<byte> WebHashInternal;
        public IEnumerable<byte> WebHash
        {
            get
            {
                if (WebHashInternal == null)
                {
                    WebHashInternal = UpdateClient.GetUpdateHash(Project);
                }
                return WebHashInternal;
            }
        }

        private UpdateHashTable WebTableInternal;
        public UpdateHashTable WebTable
        {
            get
            {
                if (WebTableInternal == null)
                {
                    var result = UpdateClient.GetUpdateMap(Project);
                    // The map arrives as text and is re-encoded as UTF-8 so the stream-based
                    // parser can read it line by line.
                    using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(result)))
                    {
                        WebTableInternal = UpdateHashTable.TableFromStream(memoryStream);
                    }
                }
                return WebTableInternal;
            }
        }

        private UpdateHashTable LocalTableInternal;
        public UpdateHashTable LocalTable
        {
            get
            {
                if (LocalTableInternal == null)
                {
                    LocalTableInternal = UpdateHashTable.TableFromDirectory(Path);
                }
                return LocalTableInternal;
            }
        }
    }
}
