namespace ADSTestDriver
{
    /// <summary>
    /// A client of one PLC, as the driver's event handlers see it.
    /// </summary>
    public interface ICommunicationClient
    {
        string Identifier { get; }
    }

    public delegate void ClientConnectedEventHandler(ICommunicationClient client, bool isConnected);

    public delegate void DataChangeNotificationEventHandler(ICommunicationClient client, DataValue change);
}
