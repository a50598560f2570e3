/*
 * Holds one history sample, a string-keyed dictionary of 7 or 12 known scalar fields, as plain
 * fields plus a packed key order instead of a hash table. TryCompact accepts only dictionaries
 * that match this layout exactly and returns null for anything else, and reads are then answered
 * from the fields. The first call that mutates, enumerates or needs the key or value collections
 * runs AsDictionary, which builds an equivalent Dictionary once under a lock and publishes it
 * through the volatile field. From then on every member uses that dictionary instead of the
 * fields.
 */
namespace FenveBex
{
using System;
using System.Collections;
using System.Collections.Generic;
internal sealed class HistoryPoint : IDictionary
{
    private static readonly string[] keys = new[]{"cpu","gpu","gpu_c","ram","t","vram_total_gb","vram_used_gb","cpu_c","disk_read_bps","disk_write_bps","rede_rx_bps","rede_tx_bps"};
    private const int LegacyCount=7, ExtendedCount=12;
    /// <summary>
    /// Bit 48 sits just above the twelve four-bit slots of keyOrder (bits 0 to 47) and records that
    /// the source used StringComparer.Ordinal.
    /// </summary>
    private const long OrdinalComparerFlag=1L<<48;
    private readonly object cpu,gpu,gpuC,ram,time,vramTotal,vramUsed,cpuC,diskRead,diskWrite,rx,tx;
    private readonly long keyOrder;
    private readonly int fieldCount;
    private volatile Dictionary<string,object> materialized;
    /// <summary>
    /// Slot n of keyOrder holds the KeyIndex of the n-th key enumerated from source. For example, a
    /// source that enumerates "t" first and "cpu" second puts 4 in bits 0-3 and 0 in bits 4-7. For
    /// a 7-key source the five extended fields stay null.
    /// </summary>
    private HistoryPoint(Dictionary<string,object> source){cpu=source["cpu"];gpu=source["gpu"];gpuC=source["gpu_c"];ram=source["ram"];time=source["t"];vramTotal=source["vram_total_gb"];vramUsed=source["vram_used_gb"];fieldCount=source.Count;if(fieldCount==ExtendedCount){cpuC=source["cpu_c"];diskRead=source["disk_read_bps"];diskWrite=source["disk_write_bps"];rx=source["rede_rx_bps"];tx=source["rede_tx_bps"];}long order=ReferenceEquals(source.Comparer,StringComparer.Ordinal)?OrdinalComparerFlag:0;int position=0;foreach(string key in source.Keys){order|=(long)KeyIndex(key)<<(position*4);position++;}keyOrder=order;}
    private static int KeyIndex(string key){switch(key){case "cpu":return 0;case "gpu":return 1;case "gpu_c":return 2;case "ram":return 3;case "t":return 4;case "vram_total_gb":return 5;case "vram_used_gb":return 6;case "cpu_c":return 7;case "disk_read_bps":return 8;case "disk_write_bps":return 9;case "rede_rx_bps":return 10;case "rede_tx_bps":return 11;default:return -1;}}
    private static bool Scalar(object value){return value==null||value is string||value is bool||value is char||value is byte||value is sbyte||value is short||value is ushort||value is int||value is uint||value is long||value is ulong||value is float||value is double||value is decimal;}
    /// <summary>
    /// The loop requires keys[0] to keys[Count-1] to all be present, so a 7-key dictionary must
    /// hold exactly the legacy keys and a 12-key one must hold all of them. Any other comparer, a
    /// missing key or a non-scalar value gives null. Get prefers the materialized dictionary so
    /// that later writes are seen; before that, an unknown key, or an extended key on a 7-key
    /// point, returns null.
    /// </summary>
    internal static HistoryPoint TryCompact(object value){var source=value as Dictionary<string,object>;if(source==null||(source.Count!=LegacyCount&&source.Count!=ExtendedCount)||(!ReferenceEquals(source.Comparer,EqualityComparer<string>.Default)&&!ReferenceEquals(source.Comparer,StringComparer.Ordinal))) return null;for(int index=0;index<source.Count;index++){object fieldValue;if(!source.TryGetValue(keys[index],out fieldValue)||!Scalar(fieldValue)) return null;}return new HistoryPoint(source);}    internal Dictionary<string,object> MaterializedDictionary{get{return materialized;}}internal object Get(string key){if(key==null) throw new ArgumentNullException("key");Dictionary<string,object> source=materialized;if(source!=null){object value;return source.TryGetValue(key,out value)?value:null;}switch(KeyIndex(key)){case 0:return cpu;case 1:return gpu;case 2:return gpuC;case 3:return ram;case 4:return time;case 5:return vramTotal;case 6:return vramUsed;case 7:return cpuC;case 8:return diskRead;case 9:return diskWrite;case 10:return rx;case 11:return tx;default:return null;}}
    /// <summary>
    /// The volatile read skips the lock once the dictionary is built, and the second check under
    /// the lock makes concurrent callers share one instance. Keys are re-added in slot order with
    /// the recorded comparer. Get still reads the fields during the loop because materialized is
    /// assigned only afterwards.
    /// </summary>
    internal Dictionary<string,object> AsDictionary(){Dictionary<string,object> existing=materialized;if(existing!=null)return existing;lock(this){if(materialized!=null)return materialized;IEqualityComparer<string> comparer=(keyOrder&OrdinalComparerFlag)==0?EqualityComparer<string>.Default:StringComparer.Ordinal;existing=new Dictionary<string,object>(fieldCount,comparer);for(int index=0;index<fieldCount;index++){string key=keys[(int)((keyOrder>>(index*4))&15L)];existing.Add(key,Get(key));}materialized=existing;return existing;}}
    public object this[object key]{get{if(key==null)throw new ArgumentNullException("key");string text=key as string;return text==null?null:Get(text);}set{((IDictionary)AsDictionary())[key]=value;}}
    /// <summary>
    /// Before materialization, index&lt;fieldCount rejects extended keys on a 7-key point, and a
    /// non-string key maps to -1.
    /// </summary>
    public bool Contains(object key){if(key==null)throw new ArgumentNullException("key");Dictionary<string,object> source=materialized;if(source!=null)return ((IDictionary)source).Contains(key);int index=KeyIndex(key as string);return index>=0&&index<fieldCount;}
    public int Count{get{Dictionary<string,object> source=materialized;return source==null?fieldCount:source.Count;}}
    public bool IsReadOnly{get{return false;}}
    public bool IsFixedSize{get{return false;}}
    public bool IsSynchronized{get{return false;}}
    public object SyncRoot{get{return ((ICollection)AsDictionary()).SyncRoot;}}
    public ICollection Keys{get{return ((IDictionary)AsDictionary()).Keys;}}
    public ICollection Values{get{return ((IDictionary)AsDictionary()).Values;}}
    public void Add(object key,object value){((IDictionary)AsDictionary()).Add(key,value);}
    public void Clear(){AsDictionary().Clear();}
    public void Remove(object key){((IDictionary)AsDictionary()).Remove(key);}
    public void CopyTo(Array array,int index){((ICollection)AsDictionary()).CopyTo(array,index);}
    public IDictionaryEnumerator GetEnumerator(){return ((IDictionary)AsDictionary()).GetEnumerator();}
    IEnumerator IEnumerable.GetEnumerator(){return GetEnumerator();}
}
}
