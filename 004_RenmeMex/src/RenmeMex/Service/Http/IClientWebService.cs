/*
 * Declares an HTTP service contract whose operations return their result as a string sent back as
 * JSON. With no UriTemplate, each GET operation is addressed by its method name, and any
 * parameters are read from query-string keys of the same name. SetMachineSchedule is the only POST
 * and is reached at a fixed path.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Web;
using RenmeMex.Service.Http;
using Zenlelin.Services;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using Zenlelin.Domain.Core.Entities;

namespace RenmeMex.Service.Http
{
    [System.Web.Services.WebServiceAttribute(Namespace = "")]
    [ServiceContract]
    public interface IClientWebService
    {
        #region Methods

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string ShutDown();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string Restart();

        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "SetMachineSchedule/JSON/")]
        string SetMachineSchedule(MachineSchedule machineSchedule);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string UpdateClient(string clientInstallerPath, string serverDomain, int serverPortNumber);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetData();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string OffClient();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string OnClient();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetSchedule();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        string GetClientVersion();

        #endregion Methods
    }
}
