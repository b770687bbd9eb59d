/*
 * Holds a box's settings: its name, the ports of its servers, the AI model type and an optional
 * recording storage.
 */
namespace lc4.Models
{
    public class DeviceConfig
    {
        public string name { get; set; } = "";   // Box name (the host name unless set)
        public int api_server_port { get; set; } = 50000;
        public int ext_communication_port { get; set; } = 50050;
        public int frame_server_port_base { get; set; } = 60000;
        public int ai_frame_server_port_base { get; set; } = 60100;
        public string ai_model_type { get; set; } = "yolox_s";

        /// <summary>Recording storage settings</summary>
        public RecordingStorage recording_storage { get; set; }

        /// <summary>
        /// False when storage is null or its type is empty, so callers can test it without their
        /// own null check.
        /// </summary>
        public bool IsRecordingStorageConfigured => recording_storage != null && !string.IsNullOrEmpty(recording_storage.type);
    }
}
