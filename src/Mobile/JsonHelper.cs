/*
 * Wraps JavaScriptSerializer with lenient readers: Get and its typed forms return "", 0, false,
 * null or an empty array when the map is null, the key is missing or the value has another type,
 * so callers read messages without checks. Parse throws on bad text, and Read throws when a stream
 * ends early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
namespace Mobile {
 /// <summary>
 /// JSON through JavaScriptSerializer: objects are Dictionary&lt;string,object&gt;, numbers int, long, decimal or double.
 /// </summary>
 static class JsonHelper {
  /// <summary>
  /// Raising MaxJsonLength to int.MaxValue lets large state messages serialize instead of hitting
  /// the serializer's size limit.
  /// </summary>
  static readonly JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
  /// <summary>
  /// No BOM is written, and decoding invalid UTF-8 throws instead of substituting characters.
  /// </summary>
  public static readonly Encoding Utf8=new UTF8Encoding(false,true);
  public static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}}
  public static string UtcIsoTimestamp{get{return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",System.Globalization.CultureInfo.InvariantCulture);}}
  /// <summary>
  /// Arguments are key/value pairs: a trailing odd key is ignored and a repeated key keeps its last
  /// value. For example, Obj("ok", true, "id") gives {ok: true}.
  /// </summary>
  public static Dictionary<string,object> Obj(params object[] pairs){var d=new Dictionary<string,object>();for(int i=0;i+1<pairs.Length;i+=2)d[(string)pairs[i]]=pairs[i+1];return d;}
  /// <summary>
  /// The text "null" deserializes to null, which is turned into a FormatException.
  /// </summary>
  public static Dictionary<string,object> Parse(string text){var d=serializer.Deserialize<Dictionary<string,object>>(text);if(d==null)throw new FormatException("JSON object expected");return d;}
  public static string Json(object value){return serializer.Serialize(value);}
  public static object Get(Dictionary<string,object> d,string key){object v;return d!=null&&d.TryGetValue(key,out v)?v:null;}
  public static string GetString(Dictionary<string,object> d,string key){return Get(d,key) as string??"";}
  /// <summary>
  /// Only numeric types count, so a string such as "5" gives 0.
  /// </summary>
  public static double GetNumber(Dictionary<string,object> d,string key){object v=Get(d,key);return v is int||v is long||v is decimal||v is double||v is float?Convert.ToDouble(v):0;}
  /// <summary>
  /// Only a real boolean true gives true. The string "true" or 1 give false.
  /// </summary>
  public static bool GetBool(Dictionary<string,object> d,string key){object v=Get(d,key);return v is bool&&(bool)v;}
  public static Dictionary<string,object> Map(Dictionary<string,object> d,string key){return Get(d,key) as Dictionary<string,object>;}
  /// <summary>
  /// Hands back the stored rows themselves, so a change to one is a change to the state.
  /// </summary>
  public static Dictionary<string,object>[] Rows(Dictionary<string,object> d,string key){object v=Get(d,key);return v as Dictionary<string,object>[]??(v is IEnumerable&&!(v is string)?((IEnumerable)v).OfType<Dictionary<string,object>>().ToArray():new Dictionary<string,object>[0]);}
  /// <summary>
  /// Stream.Read may return fewer bytes than asked, so it loops until n bytes are in. A return of
  /// zero throws, and n of 0 gives an empty array.
  /// </summary>
  public static byte[] Read(Stream s,int n){byte[] b=new byte[n];for(int at=0;at<n;){int r=s.Read(b,at,n-at);if(r<=0)throw new EndOfStreamException();at+=r;}return b;}
 }
}
