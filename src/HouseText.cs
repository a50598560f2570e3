/*
 * Provides a filter that drops null and empty strings, and a progress record that turns a byte
 * count, a total and a rate into a fraction and a display line with sizes, speed and estimated
 * time left.
 */
using System;
using System.Globalization;
using System.Linq;
namespace FenveBex{
internal static class HouseText{internal static string[] FindAllNonEmpty(params string[] values){return Array.FindAll(values,delegate(string value){return !String.IsNullOrEmpty(value);});}}
/// <summary>
/// Example: Bytes 512000, Total 1048576 and 102400 per second give "48% · 500.0 KB / 1.0 MB · 100.0
/// KB/s · ", then the restante label and "6 s", since 536576/102400 rounds up to 6; 125 seconds
/// would read "2 min 5 s". Fracao is 0 without a positive total and is capped at 1.
/// </summary>
internal sealed class AtualizacaoMedicao{internal readonly EtapaTransferencia Etapa;internal readonly long Bytes,Total;internal readonly double PorSegundo;internal AtualizacaoMedicao(EtapaTransferencia etapa,long bytes=0,long total=0,double porSegundo=0){Etapa=etapa;Bytes=bytes;Total=total;PorSegundo=porSegundo;}internal double Fracao{get{return Total<=0?0:Math.Min(1,(double)Bytes/Total);}}internal string Texto(string restante){string texto=Total>0?(Bytes*100/Total)+"% · "+Tamanho(Bytes)+" / "+Tamanho(Total):Tamanho(Bytes);if(PorSegundo>0){texto+=" · "+Tamanho(PorSegundo)+"/s";if(Total>Bytes){long faltam=(long)Math.Ceiling((Total-Bytes)/PorSegundo);texto+=" · "+restante+" "+(faltam>=60?(faltam/60)+" min "+(faltam%60)+" s":faltam+" s");}}return texto;}
private static string Tamanho(double bytes){if(bytes<1024)return bytes.ToString("0",CultureInfo.CurrentUICulture)+" B";if(bytes<1048576)return(bytes/1024).ToString("0.0",CultureInfo.CurrentUICulture)+" KB";return(bytes/1048576).ToString("0.0",CultureInfo.CurrentUICulture)+" MB";}}
}
