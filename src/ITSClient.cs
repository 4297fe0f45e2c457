/*
 * Defines the WCF contract clients call, in which each operation uses XmlSerializer formatting and
 * most results come back as a single string rather than typed collections.
 */
using System;
using System.ServiceModel;

namespace MiniWebService
{
    /// <summary>
    /// Only members marked OperationContract are exposed, so a method added here without it can't
    /// be called by clients.
    /// </summary>
    [ServiceContract]
    public interface ITSClient
    {
        [OperationContract]
        [XmlSerializerFormat]
        String GetDeviceVariables(string DeviceName);

        [OperationContract]
        [XmlSerializerFormat]
        string GetAppsDeployedToDeviceAndUser(string DeviceName, bool required, bool available);

        [OperationContract]
        [XmlSerializerFormat]
        string GetAppsDeployedToDevice(string DeviceName, bool required, bool available);

        [OperationContract]
        [XmlSerializerFormat]
        string GetAppsDeployedToUser(string UserName, bool required, bool available);

        [OperationContract]
        [XmlSerializerFormat]
        String GetPrimaryUsers(string DeviceName);

        [OperationContract]
        [XmlSerializerFormat]
        DateTime GetSystemTime();

        /// <summary>
        /// Returns nothing, but since IsOneWay isn't set, the caller still waits for a reply and
        /// receives faults.
        /// </summary>
        [OperationContract]
        [XmlSerializerFormat]
        void AddPropStoreVar(string partition, string variable, string value);

        [OperationContract]
        [XmlSerializerFormat]
        string GetPropStoreLastVar(string partition, string variable);

        [OperationContract]
        [XmlSerializerFormat]
        string GetPropStoreAllVar(string partition, string variable);
    }
}
