using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Bellarix.WaterMarker.UpdateServiceReference
{
    [ServiceContract(Namespace="http://tempuri.org/", ConfigurationName="UpdateServiceReference.SoftwareUpdateServiceSoap")]
    
    public interface SoftwareUpdateServiceSoap
    {
        [OperationContract(Action="http://tempuri.org/GetLatestSoftwareVersion", ReplyAction="*")]
        GetLatestSoftwareVersionResponse GetLatestSoftwareVersion(GetLatestSoftwareVersionRequest request);
    }
    
    [DebuggerStepThroughAttribute()]
    [MessageContract(IsWrapped=false)]
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class GetLatestSoftwareVersionRequest
    {
        [MessageBodyMember(Name="GetLatestSoftwareVersion", Namespace="http://tempuri.org/", Order=0)]
        public Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequestBody Body;
        
        public GetLatestSoftwareVersionRequest()
        {
            // No work necessary
        }
        
        public GetLatestSoftwareVersionRequest(Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequestBody Body)        
        {
            this.Body = Body;            
        }
    }
    
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [MessageContract(IsWrapped=false)]
    [DebuggerStepThroughAttribute()]
    public partial class GetLatestSoftwareVersionResponse
    {
        [MessageBodyMember(Name="GetLatestSoftwareVersionResponse", Namespace="http://tempuri.org/", Order=0)]
        public Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionResponseBody Body;
        
        public GetLatestSoftwareVersionResponse()
        {
            // No work necessary
        }
        
        public GetLatestSoftwareVersionResponse(Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionResponseBody Body)        
        {
            this.Body = Body;            
        }
    }
    
    [DataContract(Namespace="http://tempuri.org/")]
    public partial class GetLatestSoftwareVersionRequestBody
    {
        [DataMember(Order=0)]
        public System.Guid applicationID;
        
        [DataMember(Order=1)]
        public string osVersion;
        
        [DataMember(Order=2)]
        public string appVersion;
        
        [DataMember(Order=3)]
        public string cultureName;
        
        [DataMember(Order=4)]
        public string customData;
        
        public GetLatestSoftwareVersionRequestBody()
        {
            // No work necessary
        }
        
        public GetLatestSoftwareVersionRequestBody(System.Guid applicationID, string osVersion, string appVersion, string cultureName, string customData)        
        {
            this.applicationID = applicationID;            
            this.osVersion = osVersion;            
            this.appVersion = appVersion;            
            this.cultureName = cultureName;            
            this.customData = customData;            
        }
    }
    
    [DataContract(Namespace="http://tempuri.org/")]
    public partial class GetLatestSoftwareVersionResponseBody
    {
        [DataMember(Order=0)]
        public Bellarix.WaterMarker.UpdateServiceReference.LatestSoftwareVersionInfo GetLatestSoftwareVersionResult;
        
        public GetLatestSoftwareVersionResponseBody()
        {
            // No work necessary
        }
        
        public GetLatestSoftwareVersionResponseBody(Bellarix.WaterMarker.UpdateServiceReference.LatestSoftwareVersionInfo GetLatestSoftwareVersionResult)        
        {
            this.GetLatestSoftwareVersionResult = GetLatestSoftwareVersionResult;            
        }
    }
    
    [GeneratedCodeAttribute("System.Xml", "2.0.50727.4927")]
    public interface SoftwareUpdateServiceSoapChannel : Bellarix.WaterMarker.UpdateServiceReference.SoftwareUpdateServiceSoap, IClientChannel
    {
    }
}
