namespace JalneLor.Sharing
{
    // One shared item: the client with the visit (or all visits) sent and their measurements, without the
    // back references (Session.Client, measurement.Session), as Export/Database.cs writes its files.
    internal class BTSharedMessage
    {
        public List<Client> ClientData { get; set; }
    }
}
