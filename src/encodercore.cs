/*
 * Holds the encoding settings with their allowed values, the probed facts about one source, and a
 * planning estimate of output size and drive rate. Budget.Make validates the settings and the
 * source, pads the size when asked, picks the output frame rate and derives byte rates from the
 * bytes per 4×4 block.
 */
using System;
using System.Linq;
namespace CyveFen {
 public class Settings {
  public string Format="hap_q",Compressor="snappy",Rate="source"; public int Chunks=4; public bool Pad,Audio=true,Verify=true; public int Screens=1; public double DriveMB=1000,Reserve=25;
  /// <summary>
  /// Reserve is capped at 89, so the RequiredMB divisor 1 − Reserve/100 stays at least 0.11.
  /// </summary>
  public void Validate(){if(!new[]{"hap","hap_q","hap_alpha"}.Contains(Format)||!new[]{"none","snappy"}.Contains(Compressor)||!new[]{1,4,8,16,32,64}.Contains(Chunks)||Screens<1||Screens>64||!new[]{"source","24","25","30","50","60","24000/1001","30000/1001","60000/1001"}.Contains(Rate)||Double.IsNaN(DriveMB)||DriveMB<=0||DriveMB>100000||Double.IsNaN(Reserve)||Reserve<0||Reserve>89)throw new Exception("Check the format, frame rate and playback budget.");}
 }
 public class Media {
  public string File,PixelFormat,Rate,Codec,Tag; public int Width,Height; public double Fps,Seconds; public long Bytes; public bool HasAudio; public DateTime ModifiedUtc;
  /// <summary>
  /// Alpha is judged from the pixel-format name alone; a null format counts as opaque.
  /// </summary>
  public bool HasAlpha{get{string f=PixelFormat??"";return f=="rgba"||f=="bgra"||f=="argb"||f=="abgr"||f.StartsWith("yuva")||f.StartsWith("gbrap")||f.StartsWith("ya");}}
 }
 public class Budget {
  public int Width,Height; public double Fps,VideoMB,SizeGB,RequiredMB,Transfer1Minutes,Transfer10Minutes;
  /// <summary>
  /// Padding rounds up to a multiple of 4, for example 1918 to 1920. For 1920×1080 hap_q at 30 fps:
  /// 480×270 blocks × 16 bytes = 2,073,600 bytes per frame, or 62.2 MB/s; with one screen and 25%
  /// reserve, 62.2/0.75 ≈ 82.9 MB/s. Audio adds 288,000 B/s. Transfer times assume 800 Mb/s and 8
  /// Gb/s.
  /// </summary>
  public static Budget Make(Media m,Settings s){s.Validate();int w=m.Width,h=m.Height;if(w<1||h<1||w>65536||h>65536||Double.IsNaN(m.Seconds)||Double.IsInfinity(m.Seconds)||m.Seconds<=0)throw new Exception("Unsupported source dimensions or duration.");if((w%4!=0||h%4!=0)&&!s.Pad)throw new Exception("Dimensions must be multiples of 4. Choose ‘Pad to next block’ or supply a correctly sized source.");if(s.Pad){w=(w+3)/4*4;h=(h+3)/4*4;}double fps=s.Rate=="source"?m.Fps:Engine.Ratio(s.Rate);if(fps<=0||fps>240)throw new Exception("Choose a valid constant output frame rate up to 240 fps.");double bytesPerFrame=(w/4.0)*(h/4.0)*(s.Format=="hap"?8:16);double videoRate=bytesPerFrame*fps,rate=videoRate+(s.Audio&&m.HasAudio?48000*2*3:0),gb=rate*m.Seconds;return new Budget{Width=w,Height=h,Fps=fps,VideoMB=videoRate/1000000,SizeGB=gb/1000000000,RequiredMB=(rate/1000000*s.Screens)/(1-s.Reserve/100),Transfer1Minutes=gb*8/8e8/60,Transfer10Minutes=gb*8/8e9/60};}
 }
 public class RunResult {public int Code;public string Output,Error;}
}
