/*
 * Runs voice in a child process: the same executable started with --voice and a folder. It talks
 * to that process through JSON lines, with commands sent through a bounded queue to stdin and
 * ready, state, error and audio messages read from stdout. All state is guarded by the gate object
 * passed in, and handlers check child==p so a replaced process is ignored. Start must finish
 * before Connect sends credentials; Stop clears everything and bumps generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
namespace Mobile {
 class Voice:IDisposable{readonly object gate;readonly string folder;Process child;BlockingCollection<string> queue;TaskCompletionSource<bool> starting;bool ready,connectPending;int generation;string callsign,signature;long lastRadio;Timer loginTimer;Dictionary<string,object> hostState;
 public Dictionary<string,object> Status=JsonHelper.Obj("type","voiceState","phase","stopped","connected",false,"ptt",false);public Action<Dictionary<string,object>> Changed=delegate{};public Action<byte[]> Audio=delegate{};
 public Voice(object sync,string path){gate=sync;folder=path;}
 void Update(Dictionary<string,object> d){foreach(var p in d)Status[p.Key]=p.Value;Changed(Status);}
 public Task Start(){
  lock(gate){
   if(ready)return Task.FromResult(true);
   // A second caller during startup gets the same task instead of a second process.
   if(starting!=null)return starting.Task;
   if(!File.Exists(Path.Combine(folder,"GeoVR.Client.dll")))throw new Exception("未找到 vPilot 语音组件，请在电脑窗口设置 vPilot 安装目录");
   var promise=starting=new TaskCompletionSource<bool>();var q=queue=new BlockingCollection<string>(32);
   var p=child=new Process();
   // Trailing backslashes are doubled so they do not escape the closing quote when the child
   // parses its command line.
   p.StartInfo=new ProcessStartInfo{FileName=Assembly.GetExecutingAssembly().Location,Arguments="--voice \""+Regex.Replace(folder,@"\\+$","$0$0")+"\"",UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
   try{p.Start();}catch{Stop("error");throw;}
   Update(JsonHelper.Obj("phase","starting"));
   // Stop completes the queue, which ends this loop; a write failure stops with audio-error only
   // if p is still the current child.
   Task.Run(delegate{try{foreach(var line in q.GetConsumingEnumerable()){p.StandardInput.WriteLine(line);p.StandardInput.Flush();}}catch{lock(gate)if(child==p)Stop("audio-error");}});
   // Stderr is drained so a full pipe cannot block the child.
   Task.Run(delegate{try{while(p.StandardError.ReadLine()!=null){}}catch{}});
   Task.Run(delegate{
    try{
     string line;
     while((line=p.StandardOutput.ReadLine())!=null){
      // An overlong line aborts the reader, and the finally block then stops with error.
      if(line.Length>262144)throw new IOException();var o=JsonHelper.Parse(line);
      lock(gate){if(child!=p)return;
       switch(JsonHelper.GetString(o,"type")){
        case "ready":ready=true;starting=null;Update(JsonHelper.Obj("phase","ready","available",true));promise.TrySetResult(true);break;
        case "audio":if(!JsonHelper.GetBool(Status,"connected"))break;var pcm=Convert.FromBase64String(JsonHelper.GetString(o,"data"));if(pcm.Length!=1920)break;Audio(pcm);break;
        // connected is true only on the switch into connected, which forces a full radio Sync; the
        // listed phases end the session.
        case "voiceState":bool connected=JsonHelper.GetBool(o,"connected")&&!JsonHelper.GetBool(Status,"connected");Update(o);if(connected)Sync(hostState,true);if(new[]{"disconnected","authentication-or-network-error","audio-error"}.Contains(JsonHelper.GetString(o,"phase")))Stop(JsonHelper.GetString(o,"phase"));break;
        case "voiceError":Stop("error");break;
       }
      }
     }
    }catch{}finally{lock(gate)if(child==p)Stop("error");}
   });
   Task.Delay(8000).ContinueWith(delegate{lock(gate)if(child==p&&!ready)Stop("error");});
   return promise.Task;
  }
 }
 /// <summary>
 /// The queue holds 32 lines; when it is full the session stops instead of blocking the caller.
 /// </summary>
 void Write(Dictionary<string,object> d){if(!ready||queue==null)throw new Exception("语音组件尚未就绪");if(!queue.TryAdd(JsonHelper.Json(d))){Stop("audio-error");throw new Exception("音频通道拥塞，已停止语音");}}
 /// <summary>
 /// Returns null unless the host is connected and on the network, and has a callsign, a position
 /// with finite lat, lon, altitude and agl, and exactly two radios tuned from 118 to 136.99.
 /// Example: 122.8 becomes 122800000, and 1000 altitude becomes 304.8 after × 0.3048, with agl
 /// clamped at 0.
 /// </summary>
 public static Dictionary<string,object> Config(Dictionary<string,object> s){if(s==null||!JsonHelper.GetBool(s,"hostConnected")||!JsonHelper.GetBool(s,"network")||JsonHelper.GetString(s,"callsign")=="")return null;
  var p=JsonHelper.Map(s,"position");var radios=JsonHelper.Rows(s,"radios");if(p==null||radios.Length!=2)return null;foreach(var k in new[]{"lat","lon","altitude","agl"})if(JsonHelper.Get(p,k)==null||double.IsNaN(JsonHelper.GetNumber(p,k))||double.IsInfinity(JsonHelper.GetNumber(p,k)))return null;
  if(Math.Abs(JsonHelper.GetNumber(p,"lat"))>90||Math.Abs(JsonHelper.GetNumber(p,"lon"))>180)return null;var list=new List<Dictionary<string,object>>();
  for(int i=0;i<radios.Length;i++){double f;if(!double.TryParse(JsonHelper.GetString(radios[i],"active"),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out f)||f<118||f>136.99)return null;list.Add(JsonHelper.Obj("id",i+1,"frequency",Math.Round(f*1e6),"tx",JsonHelper.GetBool(radios[i],"tx"),"rx",JsonHelper.GetBool(radios[i],"rx")));}
  return JsonHelper.Obj("type","radios","lat",JsonHelper.GetNumber(p,"lat"),"lon",JsonHelper.GetNumber(p,"lon"),"msl",JsonHelper.GetNumber(p,"altitude")*.3048,"agl",Math.Max(0,JsonHelper.GetNumber(p,"agl")*.3048),"radios",list);
 }
 /// <summary>
 /// With no valid config, an active or connecting session stops, as it does if the callsign differs
 /// from the connected one. A changed radio list releases push-to-talk before it is sent. An
 /// unchanged list is resent only when forced or once JsonHelper.Now is 5000 past lastRadio.
 /// </summary>
 public void Sync(Dictionary<string,object> s,bool force=false){hostState=s;var d=Config(s);if(d==null){if(JsonHelper.GetBool(Status,"connected")||JsonHelper.GetString(Status,"phase")=="connecting")Stop("host-state-missing");return;}if(callsign!=null&&callsign!=JsonHelper.GetString(s,"callsign")){Stop("callsign-changed");return;}if(!ready)return;
  string sig=JsonHelper.Json(d["radios"]);if(sig!=signature)Ptt(false);if(force||sig!=signature||JsonHelper.Now-lastRadio>=5000){Write(d);signature=sig;lastRadio=JsonHelper.Now;}
 }
 public async Task Connect(Dictionary<string,object> m,Dictionary<string,object> state){
  int startGeneration;string startCallsign;
  lock(gate){
   if(connectPending||JsonHelper.GetBool(Status,"connected")||JsonHelper.GetString(Status,"phase")=="connecting")throw new Exception("语音已经连接或正在连接");
   if(!Regex.IsMatch(JsonHelper.GetString(m,"cid"),"^\\d{5,10}$")||JsonHelper.GetString(m,"password").Length==0||JsonHelper.GetString(m,"password").Length>256)throw new Exception("请输入有效的 VATSIM CID 和密码");
   if(Config(state)==null)throw new Exception("需先收到 Host 呼号、两部无线电和飞机位置");
   // The generation and callsign saved here let the check after the await detect a Stop or host
   // change; connectPending blocks a second Connect meanwhile.
   startGeneration=generation;startCallsign=JsonHelper.GetString(state,"callsign");connectPending=true;
  }
  // The finally clears connectPending and blanks cid and password in the request, whether or not
  // connecting succeeds.
  try{
   await Start();
   lock(gate){
    // The forced Sync queues the radios ahead of the connect line.
    if(startGeneration!=generation||Config(hostState)==null||JsonHelper.GetString(hostState,"callsign")!=startCallsign)throw new Exception("Host 状态已改变");callsign=startCallsign;Sync(hostState,true);
    Update(JsonHelper.Obj("phase","connecting","connected",false,"ptt",false));
    Write(JsonHelper.Obj("type","connect","cid",JsonHelper.GetString(m,"cid"),"password",JsonHelper.GetString(m,"password"),"callsign",startCallsign));
    if(loginTimer!=null)loginTimer.Dispose();loginTimer=new Timer(delegate{lock(gate)if(JsonHelper.GetString(Status,"phase")=="connecting")Stop("authentication-or-network-error");},null,30000,Timeout.Infinite);
   }
  }finally{lock(gate){connectPending=false;m["password"]="";m["cid"]="";}}
 }
 public void Heartbeat(){if(ready)Write(JsonHelper.Obj("type","heartbeat"));}
 /// <summary>
 /// Pressing needs a connected session and a radio with tx set; releasing is always allowed and is
 /// sent only when ready.
 /// </summary>
 public void Ptt(bool down){var c=Config(hostState);if(down&&(!JsonHelper.GetBool(Status,"connected")||c==null||!JsonHelper.Rows(c,"radios").Any(delegate(Dictionary<string,object> r){return JsonHelper.GetBool(r,"tx");})))throw new Exception("语音尚未连接或没有有效发射 COM");if(ready)Write(JsonHelper.Obj("type","ptt","enabled",down));}
 /// <summary>
 /// Frames of the right size are dropped silently unless connected with push-to-talk on.
 /// </summary>
 public void Input(byte[] pcm){if(pcm.Length!=1920)throw new Exception("无效音频帧");if(JsonHelper.GetBool(Status,"connected")&&JsonHelper.GetBool(Status,"ptt"))Write(JsonHelper.Obj("type","audio","data",Convert.ToBase64String(pcm)));}
 /// <summary>
 /// The handlers call this while holding gate, which works because a Monitor lock is reentrant. A
 /// pending Start fails. The old process gets 1.5 seconds after stdin closes before it is killed,
 /// and this wait runs in the background.
 /// </summary>
 public void Stop(string phase="stopped"){lock(gate){generation++;var p=child;child=null;ready=false;callsign=null;signature=null;var sp=starting;starting=null;if(sp!=null)sp.TrySetException(new Exception("语音组件启动失败，请检查 vPilot 版本"));if(loginTimer!=null){loginTimer.Dispose();loginTimer=null;}if(queue!=null){queue.CompleteAdding();queue=null;}if(p!=null){Task.Run(delegate{try{try{p.StandardInput.Close();if(!p.WaitForExit(1500))p.Kill();}catch{}}finally{p.Dispose();}});}Update(JsonHelper.Obj("phase",phase,"connected",false,"ptt",false,"available",false));}}
 public void Dispose(){Stop("stopped");}
}}
