/*
 * Declares the device-key signing operation that online activation uses to sign its request bytes.
 */
namespace MisaTro.License
{
    /// <summary>
    /// デバイス鍵でデータに署名する
    /// </summary>
    public interface IDeviceSigner
    {
        byte[] SignData(byte[] data);
    }
}
