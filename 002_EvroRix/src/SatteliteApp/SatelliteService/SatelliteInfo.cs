using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace SatteliteApp.SatelliteService
{
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "SatelliteInfo")]
    public class SatelliteInfo
    {
        [DataMember]
        public SatelliteState State { get; set; }
    }

    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "SatelliteState")]
    public enum SatelliteState
    {
        [EnumMember]
        None,

        [EnumMember]
        InProgress,
    }
}
