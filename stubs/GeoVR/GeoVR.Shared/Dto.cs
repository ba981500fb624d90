// Stand-in for the pilot client's voice library GeoVR.Shared.dll (version 2.2.0.0), which comes
// with the pilot client and cannot be had here: only the data types that VoiceHost reaches.
using System.Collections.Generic;

namespace GeoVR.Shared
{
    public class TransceiverDto
    {
        public ushort ID { get; set; }
        public uint Frequency { get; set; }
        public double LatDeg { get; set; }
        public double LonDeg { get; set; }
        public double HeightMslM { get; set; }
        public double HeightAglM { get; set; }
    }

    public class RxTransceiverDto
    {
        public ushort ID { get; set; }
        public uint Frequency { get; set; }
        public float DistanceRatio { get; set; }
    }

    // One 20 ms frame sent while transmitting; Audio is the 16-bit PCM itself.
    public class RadioTxDto
    {
        public string Callsign { get; set; }
        public uint SequenceCounter { get; set; }
        public byte[] Audio { get; set; }
        public bool LastPacket { get; set; }
        public List<ushort> Transceivers { get; set; }
    }

    public class RadioRxDto
    {
        public string Callsign { get; set; }
        public uint SequenceCounter { get; set; }
        public byte[] Audio { get; set; }
        public bool LastPacket { get; set; }
        public List<RxTransceiverDto> Transceivers { get; set; }
    }
}
