/*
 * Sessionful duplex service contract. A client calls Connect to open its session, and after that
 * the server can push player track and state changes back to that client as one-way callbacks.
 * Each callback carries the affected Player.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using MzapService.Models;

namespace MzapService.APIServiceDuplex
{
    [ServiceContract(
        Namespace = "MzapServiceDuplex",
        SessionMode = SessionMode.Required,
        CallbackContract = typeof(IStatusCallback))]

    public interface IStatus
    {
        /// <summary>
        /// This is the only initiating operation, so each session has to begin with Connect.
        /// </summary>
        [OperationContract(IsInitiating = true)]
        bool Connect();

        [OperationContract]
        bool DisConnect();

        [OperationContract]
        String GetSessionID();

        [OperationContract]
        bool IsAlive();

    }


    [ServiceContract]
    public interface IStatusCallback
    {

        /// <summary>
        /// One-way calls do not wait for the client to reply.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnTrackChangedEvent(Player player);

        [OperationContract(IsOneWay = true)]
        void OnPlayerStateChangedEvent(Player player);

    }
}
