using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Bellarix.WaterMarker.UpdateServiceReference
{
    [Serializable]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="LatestSoftwareVersionInfo", Namespace="http://tempuri.org/")]
    public partial class LatestSoftwareVersionInfo : object, IExtensibleDataObject, INotifyPropertyChanged
    {
        
        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string UpdateUrlField;
        
        [OptionalFieldAttribute()]
        private string LatestVersionField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false)]
        public string UpdateUrl
        {
            get
            {
                return this.UpdateUrlField;
            }
            set
            {
                if ((object.ReferenceEquals(this.UpdateUrlField, value) != true))
                {
                    this.UpdateUrlField = value;
                    this.RaisePropertyChanged("UpdateUrl");
                }
            }
        }
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string LatestVersion
        {
            get
            {
                return this.LatestVersionField;
            }
            set
            {
                if ((object.ReferenceEquals(this.LatestVersionField, value) != true))
                {
                    this.LatestVersionField = value;
                    this.RaisePropertyChanged("LatestVersion");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName)
        {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public partial class SoftwareUpdateServiceSoapClient : ClientBase<SoftwareUpdateServiceSoap>, SoftwareUpdateServiceSoap
    {
        
        public SoftwareUpdateServiceSoapClient()
        {
        }
        
        public SoftwareUpdateServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }
        
        public SoftwareUpdateServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public SoftwareUpdateServiceSoapClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public SoftwareUpdateServiceSoapClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionResponse Bellarix.WaterMarker.UpdateServiceReference.SoftwareUpdateServiceSoap.GetLatestSoftwareVersion(Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequest request)
        {
            return base.Channel.GetLatestSoftwareVersion(request);
        }
        
        public Bellarix.WaterMarker.UpdateServiceReference.LatestSoftwareVersionInfo GetLatestSoftwareVersion(System.Guid applicationID, string osVersion, string appVersion, string cultureName, string customData)
        {
            Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequest inValue = new Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequest();
            inValue.Body = new Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionRequestBody();
            inValue.Body.applicationID = applicationID;
            inValue.Body.osVersion = osVersion;
            inValue.Body.appVersion = appVersion;
            inValue.Body.cultureName = cultureName;
            inValue.Body.customData = customData;
            Bellarix.WaterMarker.UpdateServiceReference.GetLatestSoftwareVersionResponse retVal = ((Bellarix.WaterMarker.UpdateServiceReference.SoftwareUpdateServiceSoap)(this)).GetLatestSoftwareVersion(inValue);
            return retVal.Body.GetLatestSoftwareVersionResult;
        }
    }
}
