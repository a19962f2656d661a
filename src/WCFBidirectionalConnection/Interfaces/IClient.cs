using System;
using System.ServiceModel;

namespace WCFBidirectionalConnection.Interfaces
{
    /// <summary>
    /// Carried in AvailabilityEventArgs when a connection's availability changes.
    /// </summary>
    public enum AvailabilityState
    {
        Disconnected, ConnectedReady
    }

    /// <summary>
    /// This is the duplex WCF service interface
    /// Any services published under this interface will be able to communicate back and forth.
    /// </summary>
    [ServiceContract]
    public interface IWCFBidirectionalService
    {
        #region Event related interfaces

        /// <summary>
        /// Events are not operation contracts, so this is raised only on the local side and is not
        /// sent over the link.
        /// </summary>
        event EventHandler<AvailabilityEventArgs> AvailabilityChanged;

        #endregion

        [OperationContract] bool IsAvailable();
        /// <summary>
        /// Must be called before sending messages; UnregisterClient is one-way, so the caller gets
        /// no confirmation or fault.
        /// </summary>
        [OperationContract] string RegisterClient();
        [OperationContract(IsOneWay = true)] void UnregisterClient();

        /// <summary>
        /// Send a message (command & data) to the server
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        [OperationContract] void SendMessage(string command, string data);

        /// <summary>
        /// Send a message (command & byte[]) to the server
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        [OperationContract] void SendMessageData(string command, byte[] data);

        /// <summary>
        /// List available commands
        /// </summary>
        /// <returns></returns>
        [OperationContract] string Help();
    }

    public interface IDuplexStartStop
    {
        void DuplexWCF_Start();
        void DuplexWCF_Stop();
    }

    public interface IClientProxy
    {
        void StartConnectionWatchdog();
        void StopConnectionWatchdog();
    }
}
