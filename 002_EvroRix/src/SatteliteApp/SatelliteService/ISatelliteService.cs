using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace SatteliteApp.SatelliteService
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "SatelliteService.ISatelliteService")]
    public interface ISatelliteService
    {
        [OperationContract(Action = "http://tempuri.org/ISatelliteService/AddSatellite", ReplyAction = "http://tempuri.org/ISatelliteService/AddSatelliteResponse")]
        void AddSatellite(string serial);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/AddSatellite", ReplyAction = "http://tempuri.org/ISatelliteService/AddSatelliteResponse")]
        Task AddSatelliteAsync(string serial);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetStatus", ReplyAction = "http://tempuri.org/ISatelliteService/SetStatusResponse")]
        void SetStatus(string serial, byte[] status);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetStatus", ReplyAction = "http://tempuri.org/ISatelliteService/SetStatusResponse")]
        Task SetStatusAsync(string serial, byte[] status);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetDeviceConnection", ReplyAction = "http://tempuri.org/ISatelliteService/SetDeviceConnectionResponse")]
        void SetDeviceConnection(string serial, bool connected);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetDeviceConnection", ReplyAction = "http://tempuri.org/ISatelliteService/SetDeviceConnectionResponse")]
        Task SetDeviceConnectionAsync(string serial, bool connected);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/GetListByOwner", ReplyAction = "http://tempuri.org/ISatelliteService/GetListByOwnerResponse")]
        SatelliteInfo[] GetListByOwner(string owner);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/GetListByOwner", ReplyAction = "http://tempuri.org/ISatelliteService/GetListByOwnerResponse")]
        Task<SatelliteInfo[]> GetListByOwnerAsync(string owner);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetDoctorConnection", ReplyAction = "http://tempuri.org/ISatelliteService/SetDoctorConnectionResponse")]
        void SetDoctorConnection(string serial, bool connected);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetDoctorConnection", ReplyAction = "http://tempuri.org/ISatelliteService/SetDoctorConnectionResponse")]
        Task SetDoctorConnectionAsync(string serial, bool connected);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/GetInfo", ReplyAction = "http://tempuri.org/ISatelliteService/GetInfoResponse")]
        SatelliteInfo GetInfo(string serial);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/GetInfo", ReplyAction = "http://tempuri.org/ISatelliteService/GetInfoResponse")]
        Task<SatelliteInfo> GetInfoAsync(string serial);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetWorkState", ReplyAction = "http://tempuri.org/ISatelliteService/SetWorkStateResponse")]
        void SetWorkState(string serial, int state);

        [OperationContract(Action = "http://tempuri.org/ISatelliteService/SetWorkState", ReplyAction = "http://tempuri.org/ISatelliteService/SetWorkStateResponse")]
        Task SetWorkStateAsync(string serial, int state);
    }
}
