// Stand-in for the pilot client's voice library GeoVR.Client.dll (version 2.2.0.0), which comes
// with the pilot client and cannot be had here; the voice server behind it is a sign-in service.
// Connect always succeeds, and while connected every frame sent comes back to the sound card as
// received audio on its frequency, as a loop-back voice server would send it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GeoVR.Shared;
using NAudio.CoreAudioApi;

namespace GeoVR.Client
{
    public class UserClient
    {
        readonly List<Soundcard> soundcards = new List<Soundcard>();
        List<TransceiverDto> transceivers = new List<TransceiverDto>();
        bool connected;

        public UserClient(string apiServer, object settings, bool verbose) { }

        public event EventHandler<EventArgs> Disconnected = delegate { };
        public Soundcard[] Soundcards { get { return soundcards.ToArray(); } }
        public bool Started { get; private set; }
        public bool BypassEffects { get; set; }

        public void AddSoundcard(MMDevice input, MMDevice output, List<ushort> transceiverIds)
        {
            var card = new Soundcard();
            card.RadioTxAvailable += (s, e) => { if (connected) Loopback(card, e.RadioTx); };
            soundcards.Add(card);
        }

        public void Start() { Started = true; }
        public void Stop() { Started = false; connected = false; }

        public Task Connect(string user, string password, string callsign, string client)
        {
            if (!Started) throw new InvalidOperationException("Client not started");
            connected = true;
            foreach (var card in soundcards) card.Callsign = callsign;
            return Task.FromResult(true);
        }

        public Task Disconnect(string reason)
        {
            connected = false;
            Disconnected(this, EventArgs.Empty);
            return Task.FromResult(true);
        }

        public void PTT(bool active) { foreach (var card in soundcards) card.Ptt = active; }

        public void UpdateTransceivers(List<TransceiverDto> list)
        {
            transceivers = list.ToList();
            foreach (var card in soundcards) card.UpdateTransceivers(list);
        }

        void Loopback(Soundcard card, RadioTxDto frame)
        {
            var rx = frame.Transceivers.Select(id => transceivers.FirstOrDefault(t => t.ID == id)).Where(t => t != null)
                .Select(t => new RxTransceiverDto { ID = t.ID, Frequency = t.Frequency, DistanceRatio = 1f }).ToList();
            card.ProcessRadioRx(new RadioRxDto { Callsign = frame.Callsign, SequenceCounter = frame.SequenceCounter, Audio = frame.Audio, LastPacket = frame.LastPacket, Transceivers = rx });
        }
    }
}
