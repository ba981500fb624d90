// Part of the GeoVR.Client.dll stand-in: the sound card cuts input into 960-sample frames for
// transmission and mixes received frames into its output.
using System;
using System.Collections.Generic;
using System.Linq;
using GeoVR.Shared;

namespace GeoVR.Client
{
    public class RadioTxAvailableEventArgs : EventArgs
    {
        public RadioTxDto RadioTx { get; set; }
    }

    public class Soundcard
    {
        const int FrameSamples = 960;
        readonly List<byte> input = new List<byte>();
        readonly Queue<float> output = new Queue<float>();
        List<TransceiverDto> receiving = new List<TransceiverDto>();
        List<ushort> transmitting = new List<ushort>();
        uint sequence;
        bool sending;

        public event EventHandler<RadioTxAvailableEventArgs> RadioTxAvailable = delegate { };
        public string Callsign { get; set; }
        public bool Ptt { get; set; }

        public OutputProvider GetOutputSampleProvider() { return new OutputProvider(this); }

        public void UpdateTransceivers(List<TransceiverDto> list) { receiving = list.ToList(); }
        public void UpdateTransmittingTransceivers(List<ushort> list) { transmitting = list.ToList(); }

        // While PTT is on and a transmitting transceiver is set each frame is sent; the first frame
        // after PTT goes off is sent flagged LastPacket.
        public void AddInputSamples(byte[] buffer, int offset, int count)
        {
            input.AddRange(buffer.Skip(offset).Take(count));
            while (input.Count >= FrameSamples * 2)
            {
                byte[] frame = input.Take(FrameSamples * 2).ToArray();
                input.RemoveRange(0, FrameSamples * 2);
                bool send = Ptt && transmitting.Count > 0;
                if (!send && !sending) continue;
                sending = send;
                RadioTxAvailable(this, new RadioTxAvailableEventArgs { RadioTx = new RadioTxDto { Callsign = Callsign, SequenceCounter = sequence++, Audio = frame, LastPacket = !send, Transceivers = transmitting.ToList() } });
            }
        }

        // A received frame is heard when one of its transceivers is on a receiving frequency.
        public void ProcessRadioRx(RadioRxDto rx)
        {
            var heard = rx.Transceivers.Where(t => receiving.Any(r => r.Frequency == t.Frequency)).ToList();
            if (heard.Count == 0 || rx.Audio == null) return;
            float gain = heard.Max(t => t.DistanceRatio);
            lock (output)
            {
                for (int i = 0; i + 1 < rx.Audio.Length; i += 2) output.Enqueue((short)(rx.Audio[i] | rx.Audio[i + 1] << 8) / 32768f * gain);
                // At most five seconds are held; the oldest audio goes first.
                while (output.Count > 48000 * 5) output.Dequeue();
            }
        }

        public class OutputProvider
        {
            readonly Soundcard card;
            internal OutputProvider(Soundcard owner) { card = owner; }

            // Returns the received audio, silence where there is none.
            public int Read(float[] buffer, int offset, int count)
            {
                lock (card.output)
                    for (int i = 0; i < count; i++) buffer[offset + i] = card.output.Count > 0 ? card.output.Dequeue() : 0f;
                return count;
            }
        }
    }
}
