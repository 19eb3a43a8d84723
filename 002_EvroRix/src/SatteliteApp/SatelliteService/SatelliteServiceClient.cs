using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace SatteliteApp.SatelliteService
{
    /// <summary>
    /// Client of the local satellite service; the endpoint comes from App.config.
    /// </summary>
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class SatelliteServiceClient : ClientBase<ISatelliteService>, ISatelliteService
    {
        public SatelliteServiceClient()
        {
        }

        public void AddSatellite(string serial)
        {
            Channel.AddSatellite(serial);
        }

        public Task AddSatelliteAsync(string serial)
        {
            return Channel.AddSatelliteAsync(serial);
        }

        public void SetStatus(string serial, byte[] status)
        {
            Channel.SetStatus(serial, status);
        }

        public Task SetStatusAsync(string serial, byte[] status)
        {
            return Channel.SetStatusAsync(serial, status);
        }

        public void SetDeviceConnection(string serial, bool connected)
        {
            Channel.SetDeviceConnection(serial, connected);
        }

        public Task SetDeviceConnectionAsync(string serial, bool connected)
        {
            return Channel.SetDeviceConnectionAsync(serial, connected);
        }

        public SatelliteInfo[] GetListByOwner(string owner)
        {
            return Channel.GetListByOwner(owner);
        }

        public Task<SatelliteInfo[]> GetListByOwnerAsync(string owner)
        {
            return Channel.GetListByOwnerAsync(owner);
        }

        public void SetDoctorConnection(string serial, bool connected)
        {
            Channel.SetDoctorConnection(serial, connected);
        }

        public Task SetDoctorConnectionAsync(string serial, bool connected)
        {
            return Channel.SetDoctorConnectionAsync(serial, connected);
        }

        public SatelliteInfo GetInfo(string serial)
        {
            return Channel.GetInfo(serial);
        }

        public Task<SatelliteInfo> GetInfoAsync(string serial)
        {
            return Channel.GetInfoAsync(serial);
        }

        public void SetWorkState(string serial, int state)
        {
            Channel.SetWorkState(serial, state);
        }

        public Task SetWorkStateAsync(string serial, int state)
        {
            return Channel.SetWorkStateAsync(serial, state);
        }
    }
}
