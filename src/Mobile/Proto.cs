/*
 * Reads and writes the protocol buffers wire format by hand. The constructor splits a buffer into
 * numbered fields and keeps every occurrence in order. The getters read the last occurrence and
 * return empty or zero when a field is absent. The static helpers build fields and length-prefixed
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Mobile {
 class Proto{readonly Dictionary<int,List<Value>> fields=new Dictionary<int,List<Value>>();class Value{public int Wire;public byte[] Bytes;public ulong Number;}
  /// <summary>
  /// Only wire types 0, 1, 2 and 5 are read; any other gives len -1, which as a ulong exceeds the
  /// remaining bytes and throws.
  /// </summary>
  public Proto(byte[] b){int p=0;while(p<b.Length){ulong tag=Integer(b,ref p);if(tag>>3<1||tag>>3>0x1fffffff)throw new System.IO.IOException("Invalid tag");int n=(int)(tag>>3),wire=(int)(tag&7);Value v=new Value{Wire=wire};if(wire==0)v.Number=Integer(b,ref p);else{long len=wire==2?(long)Integer(b,ref p):(wire==5?4:(wire==1?8:-1));ulong bytesLen=(ulong)len;if(bytesLen>(ulong)(b.Length-p))throw new System.IO.IOException("Invalid field");v.Bytes=b.Skip(p).Take((int)bytesLen).ToArray();p+=(int)bytesLen;}if(!fields.ContainsKey(n))fields[n]=new List<Value>();fields[n].Add(v);}}
  /// <summary>
  /// Reads at most ten 7-bit groups, lowest first; the tenth byte may only be 0 or 1, since 9 × 7 +
  /// 1 = 64 bits.
  /// </summary>
  static ulong Integer(byte[] b,ref int p){ulong result=0;for(int i=0;i<10;i++){if(p>=b.Length)throw new System.IO.IOException("Truncated varint");byte x=b[p++];if(i==9&&x>1)throw new System.IO.IOException("Varint overflow");result|=((ulong)(x&0x7f))<<(i*7);if(x<128)return result;}throw new System.IO.IOException("Invalid varint");}
  Value Last(int n,int wire){if(!fields.ContainsKey(n))return null;var v=fields[n].Last();if(v.Wire!=wire)throw new System.IO.IOException("Wrong wire type");return v;}
  /// <summary>
  /// GetNumber rejects values above 2^53 − 1, and a wire-type mismatch on the last occurrence
  /// throws.
  /// </summary>
  public byte[] Bytes(int n){var v=Last(n,2);return v==null?new byte[0]:v.Bytes;}public string GetString(int n){return Encoding.UTF8.GetString(Bytes(n));}public long GetNumber(int n){var v=Last(n,0);if(v==null)return 0;if(v.Number>9007199254740991UL)throw new System.IO.IOException("Integer overflow");return (long)v.Number;}public double GetDouble(int n){var v=Last(n,1);return v==null?0:BitConverter.ToDouble(v.Bytes,0);}public Proto Sub(int n){return new Proto(Bytes(n));}public string[] Strings(int n){return fields.ContainsKey(n)?fields[n].Select(delegate(Value v){if(v.Wire!=2)throw new System.IO.IOException();return Encoding.UTF8.GetString(v.Bytes);}).ToArray():new string[0];}
  public static byte[] ConcatBytes(params byte[][] xs){return xs.SelectMany(x=>x).ToArray();}static byte[] Var(ulong n){var r=new List<byte>();do{r.Add((byte)((n&0x7f)|(n>0x7f?0x80UL:0UL)));n>>=7;}while(n>0);return r.ToArray();}
  /// <summary>
  /// Strings and byte arrays become length-delimited fields with key n*8+2. Anything else goes
  /// through Convert.ToUInt64 as a varint, so true is 1 and a negative number throws; Var(300)
  /// gives 0xAC 0x02.
  /// </summary>
  public static byte[] Field(int n,object value){if(value is string)value=Encoding.UTF8.GetBytes((string)value);if(value is byte[]){byte[] b=(byte[])value;return ConcatBytes(Var((ulong)(n*8+2)),Var((ulong)b.Length),b);}return ConcatBytes(Var((ulong)(n*8)),Var(Convert.ToUInt64(value)));}
  /// <summary>
  /// The payload is the topic as field 1 and the data as field 2, wrapped in field tag when tag is
  /// non-zero. A 4-byte length in the machine's byte order comes before it.
  /// </summary>
  public static byte[] Event(string topic,int tag=0,byte[] data=null){data=data??new byte[0];byte[] payload=ConcatBytes(Field(1,topic),Field(2,tag==0?data:Field(tag,data)));return ConcatBytes(BitConverter.GetBytes(payload.Length),payload);}
}}
