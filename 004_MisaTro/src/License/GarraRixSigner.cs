namespace MisaTro.License
{
    /// <summary>
    /// デバイス鍵 (GarraRix) で署名する IDeviceSigner。
    /// </summary>
    public sealed class GarraRixSigner : IDeviceSigner
    {
        public byte[] SignData(byte[] data) => Ellefen.Key.GarraRix.Sign(data);
    }
}
