using System;

namespace SolroNo
{
    /// <summary>
    /// The calls that the uploader makes on CConnect.
    /// </summary>
    public interface IConnect
    {
        int DoXML();
        int GetDeviceType();
        int DeviceIsConnected();
        UInt64 GetFilesDiskSize();
        UInt64 GetFileSize();
        void FreeMemoryDevice();
    }
}
