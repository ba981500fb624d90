/*
 * Runs the desktop window that starts the bridge and shows how a phone on the local network pairs
 * with it, plus a console self-test. When the window is first shown, it starts the bridge, lists
 * private IPv4 addresses and starts a one-second timer that copies the bridge summary into the
 * status label. Choosing an address redraws the QR code of its pairing link. Saving validates the
 * new settings, disposes the old bridge, writes the config file and starts the bridge again.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QRCoder;

namespace Mobile {
 class BridgeWindow : Form {
  Dictionary<string, object> config; string file, token; bool demo; Bridge bridge;
  ComboBox addresses; PictureBox qr; Label status; TextBox address, host, folder;
  NumericUpDown hostPort, port; Timer timer;
  public BridgeWindow(Dictionary<string, object> c, string path, string code, bool isDemo) {
   config=c; file=path; token=code; demo=isDemo;
   Text="vPilot Mobile · 内网桥接 0.2.0"; BackColor=Color.FromArgb(32,32,32); ForeColor=Color.Gainsboro; Font=new Font("Microsoft YaHei UI",10f);
   ClientSize=new Size(570,790); MinimumSize=new Size(570,640); AutoScroll=true; StartPosition=FormStartPosition.CenterScreen;
   var root=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(22)};
   Controls.Add(root);
   root.Controls.Add(new Label{Text=demo?"离线演示 · 不连接真实网络":"手机与电脑连接同一局域网",AutoSize=true,Font=new Font(Font,FontStyle.Bold)});
   status=new Label{AutoSize=true,ForeColor=Color.Cyan}; root.Controls.Add(status);
   root.Controls.Add(new Label{Text="选择手机可访问的电脑地址",AutoSize=true});
   addresses=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=360}; root.Controls.Add(addresses);
   qr=new PictureBox{Width=320,Height=320,SizeMode=PictureBoxSizeMode.CenterImage,BackColor=Color.White}; root.Controls.Add(qr);
   address=new TextBox{ReadOnly=true,Width=440}; root.Controls.Add(address);
   var actions=new FlowLayoutPanel{AutoSize=true};
   actions.Controls.Add(Button("在本机打开",()=>Open("http://127.0.0.1:"+JsonHelper.GetNumber(config,"port")+"/#pair="+Uri.EscapeDataString("http://127.0.0.1:"+JsonHelper.GetNumber(config,"port"))+"&token="+token)));
   actions.Controls.Add(Button("复制配对链接",()=>{if(addresses.SelectedItem!=null)Clipboard.SetText(Program.PairUrl(address.Text,token));}));
   actions.Controls.Add(Button("刷新地址",RefreshAddresses));
   root.Controls.Add(actions);
   root.Controls.Add(new Label{Text="扫码后点击“配对并连接 Host”，按浏览器提示允许本地网络。\n二维码含配对码，请只在自己的设备上扫描。\n首次运行如弹出防火墙提示，请允许专用网络访问。",AutoSize=true,MaximumSize=new Size(500,0)});
   var hp=new FlowLayoutPanel{AutoSize=true};
   hp.Controls.Add(new Label{Text="Host",AutoSize=true});
   host=new TextBox{Text=JsonHelper.GetString(c,"host"),Width=150}; hp.Controls.Add(host);
   // Config numbers reach decimal through double; a stored value outside 1 to 65535 makes the
   // control throw here.
   hostPort=new NumericUpDown{Minimum=1,Maximum=65535,Value=(decimal)(double)JsonHelper.GetNumber(c,"hostPort"),Width=90}; hp.Controls.Add(hostPort);
   hp.Controls.Add(new Label{Text="桥接端口",AutoSize=true});
   port=new NumericUpDown{Minimum=1,Maximum=65535,Value=(decimal)(double)JsonHelper.GetNumber(c,"port"),Width=90}; hp.Controls.Add(port);
   root.Controls.Add(hp);
   root.Controls.Add(new Label{Text="vPilot 安装目录",AutoSize=true});
   folder=new TextBox{Text=JsonHelper.GetString(c,"vpilotPath"),Width=440}; root.Controls.Add(folder);
   var buttons=new FlowLayoutPanel{AutoSize=true};
   buttons.Controls.Add(Button("选择目录",()=>{using(var f=new FolderBrowserDialog()){f.SelectedPath=folder.Text;if(f.ShowDialog(this)==DialogResult.OK)folder.Text=f.SelectedPath;}}));
   buttons.Controls.Add(Button("保存并重启桥接",Restart));
   buttons.Controls.Add(Button("许可信息",()=>MessageBox.Show(Encoding.UTF8.GetString(Program.Resource("licenses.txt")),"第三方许可")));
   root.Controls.Add(buttons);
   addresses.SelectedIndexChanged+=(s,e)=>UpdateQr();
   timer=new Timer{Interval=1000}; timer.Tick+=(s,e)=>{if(bridge!=null)status.Text=bridge.Summary;};
   FormClosed+=(s,e)=>{timer.Stop();if(bridge!=null)bridge.Dispose();};
   // Start must run before RefreshAddresses, because selecting the first address triggers
   // UpdateQr, which draws nothing while bridge is null.
   Shown+=(s,e)=>{Start();RefreshAddresses();timer.Start();};
  }
  /// <summary>
  /// Wraps every click handler so that any exception is shown in a message box instead of escaping
  /// the event.
  /// </summary>
  Button Button(string text, Action action){Button b=new Button{Text=text,AutoSize=true,FlatStyle=FlatStyle.Flat,Margin=new Padding(3,6,3,6)};b.Click+=(s,e)=>{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"vPilot Mobile");}};return b;}
  void Open(string url){System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}
  /// <summary>
  /// A SocketException is reported as the port being in use. Any failure leaves bridge null, so
  /// UpdateQr clears the code and shows no address.
  /// </summary>
  void Start(){ try { bridge=Program.Create(config,token,demo,false); status.Text=bridge.Summary; } catch(System.Net.Sockets.SocketException) { bridge=null; status.Text="端口被占用，请关闭旧桥接或更改桥接端口"; } catch(Exception e){ bridge=null; status.Text=e.Message; } }
  /// <summary>
  /// Validate runs before anything is disposed, so if it throws, the running bridge and config stay
  /// as they were. Only the four edited keys are overwritten; other config entries are written back
  /// unchanged.
  /// </summary>
  void Restart(){var n=JsonHelper.Obj(new object[]{"host",host.Text.Trim(),"hostPort",(int)hostPort.Value,"port",(int)port.Value,"vpilotPath",folder.Text.Trim()});Program.Validate(n);if(bridge!=null){bridge.Dispose();bridge=null;}foreach(var kv in n)config[kv.Key]=kv.Value;File.WriteAllText(file,JsonHelper.Json(config));Start();UpdateQr();}
  void RefreshAddresses(){addresses.Items.Clear();foreach(var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback))foreach(var info in nic.GetIPProperties().UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork)){byte[] octets=info.Address.GetAddressBytes();if(octets[0]==10||(octets[0]==192&&octets[1]==168)||(octets[0]==172&&octets[1]>=16&&octets[1]<=31))addresses.Items.Add(info.Address+" · "+nic.Name);}if(addresses.Items.Count>0)addresses.SelectedIndex=0;else{address.Text="未发现内网地址，请连接 Wi-Fi 或有线网络";if(qr.Image!=null){qr.Image.Dispose();qr.Image=null;}}}
  /// <summary>
  /// The address is the entry text before its first space. The module size is 320 integer-divided
  /// by the matrix width, at least 1, so a matrix 41 modules wide gives 7-pixel modules.
  /// </summary>
  void UpdateQr(){ if(qr.Image!=null){qr.Image.Dispose();qr.Image=null;} if(addresses.SelectedItem==null||bridge==null)return; string selected=addresses.SelectedItem.ToString().Split(' ')[0]; address.Text="http://"+selected+":"+bridge.Port; using(QRCodeGenerator g=new QRCodeGenerator()) using(QRCodeData d=g.CreateQrCode(Program.PairUrl(address.Text,token),QRCodeGenerator.ECCLevel.M)) using(QRCode q=new QRCode(d)) qr.Image=q.GetGraphic(Math.Max(1,320/d.ModuleMatrix.Count)); }
 }

 /// <summary>
 /// Each Check throws with the name of its step, so the first failing step stops the run and PASS
 /// prints only when every check succeeds.
 /// </summary>
 static class SelfTest {
  static void Check(bool v,string message){if(!v)throw new Exception(message);}
  public static void Run(){
   byte[] env=Commands.Encode(JsonHelper.Obj(new object[]{"type","tune","id","test","radio",1,"frequency","124.550"}));
   // Skips four leading bytes of the encoded envelope, then follows nested fields 2, 600, 1 and
   // 1400. Frequency 124.550 must come back as 24550 and radio as 1.
   Proto f=new Proto(env.Skip(4).ToArray()); Proto p=f.Sub(2).Sub(600).Sub(1).Sub(1400);
   Check(p.GetNumber(1)==1 && p.GetNumber(2)==24550,"command encoding");
   var parsed=Hoppie.Parse("ok {AOC telex {hello {world}}} {TEST cpdlc {/data2/0//WU/CLIMB}}");
   // The reply must split into two entries, and the second entry's packet must give min 0 and no
   // mrn value.
   Check(parsed.Count==2,"envelope"); var cpdlc=Hoppie.Cpdlc(JsonHelper.GetString(parsed[1],"packet")); Check(JsonHelper.GetNumber(cpdlc,"min")==0 && JsonHelper.Get(cpdlc,"mrn")==null,"CPDLC MIN zero");
   Check(Voice.Config(Commands.Blank(false))==null,"missing host state");
   Check(Program.Resource("web.index.html")!=null,"embedded web");
   using(QRCodeGenerator q=new QRCodeGenerator())using(QRCodeData d=q.CreateQrCode(Program.PairUrl("http://192.168.1.10:8787","demotest"),QRCodeGenerator.ECCLevel.M))Check(d.ModuleMatrix.Count>20,"QR generation");
   Console.WriteLine("PASS: native encoding, Hoppie parser, voice prerequisites, embedded web and QR");
  }
 }
}
