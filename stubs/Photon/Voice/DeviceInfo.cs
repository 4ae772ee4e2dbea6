// Stand-in for Photon Voice's DeviceInfo and AudioUtil.ILevelMeter (Photon.Voice): a capture device and a level meter.
namespace Photon.Voice
{
    public struct DeviceInfo
    {
        // Unity's default microphone has no name.
        public static readonly DeviceInfo Default = new DeviceInfo(null);

        public DeviceInfo(string id)
        {
            IDString = id;
        }

        public string IDString { get; }

        public string Name => IDString;

        public bool IsDefault => IDString == null;
    }

    public static class AudioUtil
    {
        public interface ILevelMeter
        {
            float CurrentAvgAmp { get; }

            float CurrentPeakAmp { get; }
        }

        // A meter of a capture that hears nothing.
        internal sealed class LevelMeter : ILevelMeter
        {
            public float CurrentAvgAmp => 0f;

            public float CurrentPeakAmp => 0f;
        }
    }
}
