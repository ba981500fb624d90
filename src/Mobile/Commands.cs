/*
 * Checks and serializes command dictionaries. Validate throws on an unknown type or a malformed
 * field. Encode calls Validate first, so the values it parses, such as squawk codes or
 * frequencies, have already matched their patterns, and then turns each type into a tag and fields
 * with Proto. Blank builds the empty starting state dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace Mobile {
 static class Commands {
  public const string Version="3.12.1.0";
  /// <summary>
  /// Text accepts a string only if it is not blank after trimming, is at most max characters long
  /// and has no control character from 0x00 to 0x1F.
  /// </summary>
  static bool Match(string s,string pattern){return Regex.IsMatch(s,pattern);}static bool Text(string s,int max){return s.Trim().Length>0&&s.Length<=max&&!Regex.IsMatch(s,"[\\x00-\\x1f]");}
  /// <summary>
  /// Any type outside this space-separated list throws before any other check, and every request
  /// also needs an id of 1 to 64 characters.
  /// </summary>
  public static void Validate(Dictionary<string,object> m){string t=JsonHelper.GetString(m,"type");if(!"connect disconnect radioText privateText atis metar toggleModeC ident tune transmitter receiveBoth squawk wallop reloadRules version".Split(' ').Contains(t))throw new Exception("尚不支持此操作");
   if(!Text(JsonHelper.GetString(m,"id"),64))throw new Exception("缺少请求编号");
   // SELCAL may be empty or two pairs of letters A to S with an optional hyphen, so "ABCD" and
   // "AB-CD" both pass; observer must be an actual bool.
   if(t=="connect"){if(!Match(JsonHelper.GetString(m,"callsign"),"^[A-Z0-9_-]{2,16}$")||!Match(JsonHelper.GetString(m,"aircraft"),"^[A-Z0-9]{2,4}$")||!Match(JsonHelper.GetString(m,"selcal"),"^(|[A-S]{2}-?[A-S]{2})$")||!(JsonHelper.Get(m,"observer") is bool))throw new Exception("呼号、机型或 SELCAL 无效");}
   if(new[]{"radioText","privateText","wallop"}.Contains(t)){if(!Text(JsonHelper.GetString(m,"text"),500)||JsonHelper.GetString(m,"text").StartsWith("."))throw new Exception("消息为空、过长或包含未处理的命令");}
   if(t=="privateText"&&!Match(JsonHelper.GetString(m,"to"),"^[A-Z0-9_-]{2,16}$"))throw new Exception("收件人呼号无效");
   if(t=="atis"&&!Match(JsonHelper.GetString(m,"callsign"),"^[A-Z0-9_-]{2,16}$"))throw new Exception("管制呼号无效");if(t=="metar"&&!Match(JsonHelper.GetString(m,"station"),"^[A-Z0-9]{4}$"))throw new Exception("请输入四位机场代码");
   // Example: "122.805" gives 122805 kHz, and 122805 % 25 is 5, so it passes; "122.820" leaves 20
   // and throws, as do values outside 118000 to 136990.
   if(t=="tune"){double f;var s=JsonHelper.GetString(m,"frequency");if(!Match(s,"^1\\d{2}\\.\\d{3}$")||!double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out f))throw new Exception("频率无效");int khz=(int)Math.Round(f*1000);if(khz<118000||khz>136990||!new[]{0,5,10,15}.Contains(khz%25))throw new Exception("频率无效");}
    // radio must hold a numeric type, not a string, and equal 1 or 2.
    if((t=="tune"||t=="transmitter")&&(!(JsonHelper.Get(m,"radio") is int||JsonHelper.Get(m,"radio") is decimal||JsonHelper.Get(m,"radio") is double)||JsonHelper.GetNumber(m,"radio")!=1&&JsonHelper.GetNumber(m,"radio")!=2))throw new Exception("COM 无效");
   if(t=="squawk"&&!Match(JsonHelper.GetString(m,"code"),"^[0-7]{4}$"))throw new Exception("应答机代码无效");}
  /// <summary>
  /// Each case picks a tag and field bytes, which are nested as field 1 inside tag 600 of a
  /// CommandSubmitted event; "version" has no case and gets tag 1600. Tune sends kHz minus 100000,
  /// so 122.800 is sent as 22800, and squawk "7000" as the integer 7000.
  /// </summary>
  public static byte[] Encode(Dictionary<string,object> m){Validate(m);int tag;byte[] data=new byte[0];string t=JsonHelper.GetString(m,"type");switch(t){case "connect":tag=100;data=Proto.Field(1,Proto.ConcatBytes(Proto.Field(1,JsonHelper.GetString(m,"callsign")),Proto.Field(2,JsonHelper.GetString(m,"aircraft")),Proto.Field(3,JsonHelper.GetString(m,"selcal")),Proto.Field(4,JsonHelper.GetBool(m,"observer"))));break;case "disconnect":tag=200;break;case "atis":tag=400;data=Proto.Field(1,JsonHelper.GetString(m,"callsign"));break;case "privateText":tag=500;data=Proto.ConcatBytes(Proto.Field(1,JsonHelper.GetString(m,"to")),Proto.Field(2,JsonHelper.GetString(m,"text")));break;case "ident":tag=600;break;case "toggleModeC":tag=700;break;case "radioText":tag=800;data=Proto.Field(1,JsonHelper.GetString(m,"text"));break;case "metar":tag=900;data=Proto.Field(1,JsonHelper.GetString(m,"station"));break;case "wallop":tag=1000;data=Proto.Field(1,JsonHelper.GetString(m,"text"));break;case "squawk":tag=1200;data=Proto.Field(1,int.Parse(JsonHelper.GetString(m,"code")));break;case "transmitter":tag=1300;data=Proto.Field(1,(int)JsonHelper.GetNumber(m,"radio"));break;case "receiveBoth":tag=1300;data=Proto.Field(1,3);break;case "tune":tag=1400;data=Proto.ConcatBytes(Proto.Field(1,(int)JsonHelper.GetNumber(m,"radio")),Proto.Field(2,(int)Math.Round(double.Parse(JsonHelper.GetString(m,"frequency"),CultureInfo.InvariantCulture)*1000)-100000));break;case "reloadRules":tag=1500;break;default:tag=1600;break;}return Proto.Event("CommandSubmitted",600,Proto.Field(1,Proto.Field(tag,data)));}
  public static Dictionary<string,object> Blank(bool demo=false){return JsonHelper.Obj("type","state","demo",demo,"hostConnected",false,"network",null,"callsign","","simulator",null,"radios",new Dictionary<string,object>[0],"controllers",new Dictionary<string,object>[0],"voice",null,"position",null,"modeC",null,"squawk",null,"capabilities",JsonHelper.Obj("control",true,"browserVoice",true),"version",Version);}
 }
}
