// Stand-in for the Windows audio devices (NAudio.Wasapi, NAudio.WinMM) on Linux builds: capture hands on silence at real-time pace, output takes what it is given.
using System; using System.Diagnostics; using System.Threading;
namespace NAudio.Wave {
 public class WaveInEvent:IDisposable {
  public WaveFormat WaveFormat{get;set;}=new WaveFormat(8000,16,1); public event EventHandler<WaveInEventArgs> DataAvailable; public event EventHandler<StoppedEventArgs> RecordingStopped; volatile bool recording;
  public void StartRecording(){recording=true;new Thread(()=>{var watch=Stopwatch.StartNew();long sent=0;while(recording){Thread.Sleep(50);long due=(long)(watch.Elapsed.TotalSeconds*WaveFormat.AverageBytesPerSecond)/WaveFormat.BlockAlign*WaveFormat.BlockAlign;var buffer=new byte[due-sent];sent=due;DataAvailable?.Invoke(this,new WaveInEventArgs(buffer,buffer.Length));}RecordingStopped?.Invoke(this,new StoppedEventArgs());}){IsBackground=true}.Start();}
  public void StopRecording(){recording=false;} public void Dispose(){recording=false;}
 }
 public class WasapiLoopbackCapture:WaveInEvent { public WasapiLoopbackCapture(){WaveFormat=WaveFormat.CreateIeeeFloatWaveFormat(48000,2);} }
 /// <summary>
 /// Play and Stop do nothing here, unlike NAudio's WaveOutEvent, which plays the provider's audio
 /// on an output device.
 /// </summary>
 public class WaveOutEvent:IDisposable { IWaveProvider source; public void Init(IWaveProvider provider){source=provider;} public void Play(){} public void Stop(){} public void Dispose(){source=null;} }
}
