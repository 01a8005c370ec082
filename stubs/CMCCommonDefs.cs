// Stand-in for the shared constants library (CMCCommon): the names that the control reads.
namespace CMCCommon {
    public static class CMCCommonDefs {
        public const string CMC_SYSC_MYINFO = "MyInformation";
        public const string CMC_USER_PROP_NAME = "UserName";
        public const string CMC_AUDIO_STREAM_CAPTURE_DEVICE = "AudioStreamCaptureDevice";
        public const string CMC_AUDIO_STREAM_LOOPBACK = "AudioStreamLoopback";
        public const string CMC_AUDIO_MIC_MUTE = "AudioMicMute";
    }
}
