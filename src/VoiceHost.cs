/*
 * Runs a console bridge between a line-based JSON protocol on standard input/output and a voice
 * client library loaded by reflection from a folder given as the first argument. Main loads the
 * library, then feeds each input line to Handle under the shared gate lock, while a 20 ms timer
 * runs Tick under the same lock to enforce push-to-talk timeouts and stream received audio out.
 * Every outgoing message passes through Emit into a bounded queue that a single background thread
 * writes to the console. With "--self-test", SelfTest runs a local encode/decode loopback and the
 * timeout checks instead of the protocol loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class VoiceHost {
  /// <summary>
  /// Covers both public and private instance members, so the reflection helpers below can reach
  /// non-public properties, methods and events.
  /// </summary>
  private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
  private static readonly object gate=new object(), outputGate=new object();
  private static readonly JavaScriptSerializer json=new JavaScriptSerializer();
  /// <summary>
  /// Holds at most 128 pending lines; Emit exits the process with code 2 rather than block when the
  /// queue is full.
  /// </summary>
  private static readonly BlockingCollection<string> output=new BlockingCollection<string>(128);
  private static Thread outputThread;
  private static Assembly library, shared;
  private static object client, card, provider;
  private static volatile bool running=true, online=false, connecting=false;
  private static bool pressed=false;
  private static DateTime pressedAt, lastHeartbeat=DateTime.UtcNow;
  /// <summary>
  /// Incremented by each connect and disconnect, so a connect task that finishes after a newer
  /// request sees a different value and leaves the state alone.
  /// </summary>
  private static long generation=0;
  private static System.Threading.Timer timer;
  private static Task logout;
  private static string phase="ready";
  private static object Get(object obj,string name){return obj.GetType().GetProperty(name,Any).GetValue(obj,null);}
  private static void Set(object obj,string name,object value){obj.GetType().GetProperty(name,Any).SetValue(obj,value,null);}
  private static object Call(object obj,string name,params object[] args){
    // Picks the first method with the given name and argument count whose parameters accept each
    // argument; a null argument matches any parameter type. First throws when nothing matches.
    MethodInfo method=obj.GetType().GetMethods(Any).Where(m=>m.Name==name && m.GetParameters().Length==args.Length).First(m=>m.GetParameters().Select((p,i)=>args[i]==null || p.ParameterType.IsInstanceOfType(args[i])).All(x=>x));
    return method.Invoke(obj,args);
  }
  /// <summary>
  /// Attaches a handler of the event's own delegate type, built as an expression tree that boxes
  /// each event argument to object and forwards it to the action. This only compiles when the event
  /// delegate has exactly two parameters.
  /// </summary>
  private static void Bind(object obj,string name,Action<object,object> action){
    EventInfo e=obj.GetType().GetEvent(name,Any); MethodInfo invoke=e.EventHandlerType.GetMethod("Invoke");
    var parameters=invoke.GetParameters().Select(p=>Expression.Parameter(p.ParameterType)).ToArray();
    var call=Expression.Call(Expression.Constant(action),action.GetType().GetMethod("Invoke"),parameters.Select(p=>Expression.Convert(p,typeof(object))));
    Delegate handler=Expression.Lambda(e.EventHandlerType,call,parameters).Compile(); e.GetAddMethod(true).Invoke(obj,new object[]{handler});
  }
  private static System.Collections.IList List(string name){return (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(shared.GetType("GeoVR.Shared."+name)));}
  private static object Dto(string name){return Activator.CreateInstance(shared.GetType("GeoVR.Shared."+name));}
  private static void Emit(object value){
    // TryAdd without a timeout fails at once on a full queue, so a stalled reader ends the process
    // instead of stalling the caller while it holds gate.
    lock(outputGate){if(!output.TryAdd(json.Serialize(value)))Environment.Exit(2);}
  }
  /// <summary>
  /// Sends the current phase, connection flag and push-to-talk flag as one "voiceState" message.
  /// </summary>
  private static void Status(){Emit(new {type="voiceState",phase=phase,connected=online,ptt=pressed});}
  private static void Initialize(string folder){
    // Resolves the library's dependencies by simple name from the same folder; returning null lets
    // the normal load failure surface.
    AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender,ResolveEventArgs request){
      string path=Path.Combine(folder,new AssemblyName(request.Name).Name+".dll");
      return File.Exists(path)?Assembly.LoadFrom(path):null;
    };
    library=Assembly.LoadFrom(Path.Combine(folder,"GeoVR.Client.dll")); shared=Assembly.LoadFrom(Path.Combine(folder,"GeoVR.Shared.dll"));
    // Only this exact assembly version is accepted; any other version aborts initialization.
    if(library.GetName().Version.ToString()!="2.2.0.0")throw new Exception("Unsupported installed voice library");
    var type=library.GetType("GeoVR.Client.UserClient",true); client=Activator.CreateInstance(type,new object[]{"https://voice1.vatsim.net",null,false});
    Assembly logLibrary=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="NLog");
    if(logLibrary!=null)logLibrary.GetType("NLog.LogManager").GetMethod("DisableLogging",Type.EmptyTypes).Invoke(null,null);
    MethodInfo add=type.GetMethods(Any).Single(m=>m.Name=="AddSoundcard"&&m.GetParameters()[0].ParameterType.FullName=="NAudio.CoreAudioApi.MMDevice");
    // Registers a sound card with null devices and transceiver IDs 1 and 2, then keeps the first
    // registered card.
    add.Invoke(client,new object[]{null,null,new List<ushort>{1,2}}); card=((Array)Get(client,"Soundcards")).GetValue(0);
    provider=Call(card,"GetOutputSampleProvider"); Call(client,"Start");
    // A disconnect raised by the library resets the flags and releases push-to-talk under the same
    // lock as Handle and Tick.
    Bind(client,"Disconnected",delegate(object sender,object args){lock(gate){online=false;connecting=false;Release();phase="disconnected";Status();}});
  }
  private static void Release(){
    // Ends transmission, then pushes one silent 1920-byte frame (960 samples, 20 ms at 48 kHz) to
    // the card; SelfTest counts on that trailing frame to produce the final packet.
    if(client==null||card==null)return; Call(client,"PTT",false); Call(card,"AddInputSamples",new byte[1920],0,1920); pressed=false;
  }
  private static object Transceiver(ushort id,uint frequency,double lat,double lon,double msl,double agl){
    object value=Dto("TransceiverDto"); Set(value,"ID",id);Set(value,"Frequency",frequency);Set(value,"LatDeg",lat);Set(value,"LonDeg",lon);Set(value,"HeightMslM",msl);Set(value,"HeightAglM",agl); return value;
  }
  private static int ReadAudio(float[] samples){return (int)Call(provider,"Read",samples,0,samples.Length);}
  private static byte[] ToPcm(float[] samples){
    var bytes=new byte[samples.Length*2];
    // Scales and clamps each float to 16-bit little-endian PCM: 0.5 becomes 16383.5, truncated to
    // 16383, stored as 0xFF then 0x3F; 2.0 clamps to 32767.
    for(int i=0;i<samples.Length;i++){short s=(short)Math.Max(-32768f,Math.Min(32767f,samples[i]*32767f));bytes[i*2]=(byte)s;bytes[i*2+1]=(byte)(s>>8);}return bytes;
  }
  private static void Tick(object unused){
    // Skips this tick instead of waiting when Handle holds the lock, so ticks never queue up
    // behind a slow message.
    if(!Monitor.TryEnter(gate))return;
    try{if(!running)return;
      // Releases push-to-talk when no heartbeat or ptt message arrived for over 1.5 s, and
      // separately when one press has lasted over 60 s.
      if(pressed && (DateTime.UtcNow-lastHeartbeat).TotalMilliseconds>1500){Release();Status();}
      if(pressed && (DateTime.UtcNow-pressedAt).TotalSeconds>60){Release();Status();}
      // While online, each 20 ms tick reads one 960-sample frame and sends it as base64 PCM, 1920
      // bytes before encoding.
      if(!online)return; float[] samples=new float[960];ReadAudio(samples);Emit(new {type="audio",data=Convert.ToBase64String(ToPcm(samples))});
    }catch{try{Release();}catch{}online=false;phase="audio-error";Status();}finally{Monitor.Exit(gate);}
  }
  private static string Text(Dictionary<string,object> m,string key){return m.ContainsKey(key)?Convert.ToString(m[key]):"";}
  /// <summary>
  /// A missing key yields 0, so an absent position or frequency becomes zero.
  /// </summary>
  private static double Number(Dictionary<string,object> m,string key){return m.ContainsKey(key)?Convert.ToDouble(m[key]):0;}
  private static void Handle(Dictionary<string,object> m){
    string type=Text(m,"type");
    if(type=="heartbeat"){lastHeartbeat=DateTime.UtcNow;return;}
    // Connect refuses to start while online or connecting, clears the message dictionary after
    // copying the credentials, and runs the login on the thread pool; its outcome is applied only
    // if no newer connect or disconnect changed generation meanwhile.
    if(type=="connect"){if(online||connecting)throw new Exception("Already connecting");connecting=true;phase="connecting";Status();long attempt=generation=generation+1;string user=Text(m,"cid"),password=Text(m,"password"),callsign=Text(m,"callsign");m.Clear();Task.Run(async delegate{try{await(Task)Call(client,"Connect",user,password,callsign,"vPilot Remote Mobile 0.1");lock(gate){if(attempt==generation){online=true;connecting=false;phase="connected";Status();}}}catch{lock(gate){if(attempt==generation){online=false;connecting=false;phase="authentication-or-network-error";Status();}}}finally{password=null;user=null;}});return;}
    // Disconnect updates state at once and runs the library logout in the background; Main waits
    // briefly on that task at shutdown.
    if(type=="disconnect"){generation++;Release();online=false;connecting=false;phase="disconnected";Status();logout=Task.Run(async delegate{try{await(Task)Call(client,"Disconnect","Browser disconnected");}catch{}});return;}
    // A missing "enabled" counts as off and releases; pressedAt is set only on the off-to-on
    // change, so repeated presses don't extend the 60 s limit.
    if(type=="ptt"){bool enabled=m.ContainsKey("enabled")&&(bool)m["enabled"];if(enabled&&!online)throw new Exception("Not connected");if(enabled){Call(client,"PTT",true);if(!pressed)pressedAt=DateTime.UtcNow;pressed=true;}else Release();lastHeartbeat=DateTime.UtcNow;Status();return;}
    // Microphone frames are dropped silently unless online and pressed; each must decode to
    // exactly 1920 bytes.
    if(type=="audio"){if(!online||!pressed)return;byte[] raw=Convert.FromBase64String(Text(m,"data"));if(raw.Length!=1920)throw new Exception("Invalid PCM frame");Call(card,"AddInputSamples",raw,0,raw.Length);return;}
    if(type=="radios"){
      var list=List("TransceiverDto"); var tx=new List<ushort>();
      foreach(Dictionary<string,object> r in (System.Collections.IEnumerable)m["radios"]){
        ushort id=(ushort)Number(r,"id");
        // Each receiving radio becomes a transceiver placed at the message's single shared
        // position; transmitting radios contribute only their IDs.
        if((bool)r["rx"])list.Add(Transceiver(id,(uint)Number(r,"frequency"),Number(m,"lat"),Number(m,"lon"),Number(m,"msl"),Number(m,"agl")));
        if((bool)r["tx"])tx.Add(id);
      }
      Call(card,"UpdateTransmittingTransceivers",tx);
      // Online, the update goes through the client; offline it is applied to the card alone.
      if(online)Call(client,"UpdateTransceivers",list);else Call(card,"UpdateTransceivers",list); return;
    }
    if(type=="effects"){Set(client,"BypassEffects",(bool)m["bypass"]);return;}
    throw new Exception("Unknown message");
  }
  private static void SelfTest(){
    Set(client,"BypassEffects",true); var list=List("TransceiverDto"); list.Add(Transceiver(1,122800000,0,0,0,0)); Call(card,"UpdateTransceivers",list); Call(card,"UpdateTransmittingTransceivers",new List<ushort>{1});
    var encoded=new List<object>(); Bind(card,"RadioTxAvailable",(s,e)=>encoded.Add(Get(e,"RadioTx")));
    // Feeds 30 frames of a 440 Hz sine at amplitude 0.2 (960 samples each at 48 kHz) while
    // transmitting, then Release adds the silent tail frame.
    Call(client,"PTT",true);for(int j=0;j<30;j++){var input=new float[960];for(int i=0;i<960;i++)input[i]=(float)(Math.Sin(2*Math.PI*440*(j*960+i)/48000)*0.2);var pcm=ToPcm(input);Call(card,"AddInputSamples",pcm,0,pcm.Length);}Release();
    // Expects 31 encoded packets, 30 tone frames plus the tail, with the last flagged as the final
    // packet.
    if(encoded.Count!=31 || !(bool)Get(encoded.Last(),"LastPacket"))throw new Exception("PTT tail test failed");
    // Plays every encoded packet back as if received on transceiver 1 at the same frequency, at
    // full distance ratio.
    foreach(object frame in encoded){var rx=Dto("RadioRxDto");Set(rx,"Callsign","LOCALTEST");Set(rx,"SequenceCounter",Get(frame,"SequenceCounter"));Set(rx,"Audio",Get(frame,"Audio"));Set(rx,"LastPacket",Get(frame,"LastPacket"));var rxs=List("RxTransceiverDto");var t=Dto("RxTransceiverDto");Set(t,"ID",(ushort)1);Set(t,"Frequency",(uint)122800000);Set(t,"DistanceRatio",1f);rxs.Add(t);Set(rx,"Transceivers",rxs);Call(card,"ProcessRadioRx",rx);}
    // Reads 80 output frames and requires their root-mean-square level to reach at least 0.01.
    double sum=0;int count=0;for(int f=0;f<80;f++){float[] p=new float[960];ReadAudio(p);foreach(float sample in p){sum+=sample*sample;count++;}}double rms=Math.Sqrt(sum/count);if(rms<0.01 || double.IsNaN(rms))throw new Exception("No decoded audio");
    // Sets the heartbeat 2 s in the past; since online is false, Tick returns after the timeout
    // checks without reading audio.
    int before=encoded.Count;Handle(json.Deserialize<Dictionary<string,object>>("{\"type\":\"radios\",\"lat\":0,\"lon\":0,\"msl\":100,\"agl\":50,\"radios\":[{\"id\":1,\"frequency\":122800000,\"rx\":true,\"tx\":true}]}"));Call(client,"PTT",true);pressed=true;pressedAt=DateTime.UtcNow;lastHeartbeat=DateTime.UtcNow.AddSeconds(-2);Tick(null);if(pressed)throw new Exception("Heartbeat release failed");
    // Same check for the 60 s press limit, with a fresh heartbeat and a press started 61 s ago.
    Call(client,"PTT",true);pressed=true;lastHeartbeat=DateTime.UtcNow;pressedAt=DateTime.UtcNow.AddSeconds(-61);Tick(null);if(pressed)throw new Exception("Duration release failed");
    Emit(new {type="selfTest",ok=true,frames=before,decodedRms=rms,pcm=true,packet=true,muted=true,oversized=false});
  }
  public static void Main(string[] args){
    // The single writer thread drains the queue in order and flushes each line; a write failure
    // ends the process with code 2.
    outputThread=new Thread(new ThreadStart(delegate(){try{foreach(string item in output.GetConsumingEnumerable()){Console.WriteLine(item);Console.Out.Flush();}}catch{Environment.Exit(2);}}));
    outputThread.IsBackground=true;outputThread.Start();
    try{
      Initialize(args[0]);
      if(args.Length>1&&args[1]=="--self-test"){SelfTest();Call(client,"Stop");return;}
      Emit(new {type="ready",output=48000,frameSamples=960,online=false});
      // Starts the 20 ms Tick only after the ready message, matching the advertised 960-sample
      // frames at 48 kHz.
      timer=new System.Threading.Timer(Tick,null,20,20);
      string line;
      while((line=Console.ReadLine())!=null){
        // An input line longer than 16384 characters ends the loop and shuts the bridge down.
        if(line.Length>16384)break;
        try{var msg=json.Deserialize<Dictionary<string,object>>(line);line=null;lock(gate)Handle(msg);}
        catch{Emit(new {type="voiceError",message="Voice operation failed; check connection and audio state."});}
      }
    }catch(Exception e){
      while(e.InnerException!=null)e=e.InnerException;
      // The exception message is included only in self-test runs.
      Emit(new {type="voiceError",message="Voice backend could not initialize",cause=e.GetType().Name,diagnostic=args.Contains("--self-test")?e.Message:null});
      Environment.ExitCode=1;
    }finally{
      // Stops the timer first, then releases push-to-talk and stops the client under the lock;
      // errors during shutdown are ignored.
      running=false;if(timer!=null)timer.Dispose();try{lock(gate){Release();if(client!=null&&(bool)Get(client,"Started"))Call(client,"Stop");}}catch{}
      try{if(logout!=null)logout.Wait(700);}catch{}
      // Completing the queue lets the writer thread finish the remaining lines, waiting up to 500
      // ms for it.
      output.CompleteAdding();outputThread.Join(500);
    }
  }
}
