// Stand-in for Photon Voice's core (Photon.Voice): device infos, the microphone enumerator and the logger type the recorder hands to it.
using System.Collections;
using System.Collections.Generic;

namespace Photon.Voice
{
    /// <summary>An audio input device.</summary>
    public struct DeviceInfo
    {
        public DeviceInfo(int id, string name)
        {
            IDInt = id;
            Name = name;
        }

        public int IDInt { get; }

        public string Name { get; }
    }

    /// <summary>The logger a recorder passes to the device enumerators.</summary>
    public interface ILogger
    {
    }

    /// <summary>A list of audio input devices: the stand-in's microphones (Photon.StandIn.Services.Microphones).</summary>
    public class DeviceEnumerator : IEnumerable<DeviceInfo>
    {
        readonly List<DeviceInfo> devices = new List<DeviceInfo>();

        public DeviceEnumerator(ILogger logger)
        {
            for (int i = 0; i < StandIn.Services.Microphones.Count; i++)
            {
                devices.Add(new DeviceInfo(i, StandIn.Services.Microphones[i]));
            }
        }

        public IEnumerator<DeviceInfo> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Platform
    {
        /// <summary>The microphones as Photon's own audio input lists them.</summary>
        public static DeviceEnumerator CreateAudioInEnumerator(ILogger logger) => new DeviceEnumerator(logger);
    }
}
