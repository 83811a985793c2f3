/*
 * Reads saved settings, then either shows the settings form (no arguments), downloads the backup
 * URL into a timestamped file under OutputFolder/Backups ("--backup"), or turns the first argument
 * into a Payload. A payload may first ask to store its backup URL, then runs a RecordingForm or
 * only opens the class page. Settings persist as JSON through Load and Save, and any exception
 * ends in a message box.
 */
using System; using System.Diagnostics; using System.IO; using System.Net; using System.Web.Script.Serialization; using System.Windows.Forms; using NAudio.Wave;
namespace ClassNestDesktop {
 /// <summary>
 /// BackupUrl stays null until a link supplies one and the user agrees; while empty,
 /// RegisterRecording sends nothing. Keys missing from saved JSON keep these defaults.
 /// </summary>
 public class Settings { public string OutputFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"ClassNest"),DeviceName=Environment.MachineName,BackupUrl; public bool AutoRecord=true,Microphone; }
 /// <summary>
 /// Lower-case names match the JSON keys inside a link; end is milliseconds since the Unix epoch,
 /// and 0 when the link omits it.
 /// </summary>
 public class Payload { public string children,title,url,category,backupUrl; public double end; public bool alreadyOpened; }
 public class Silence:IWaveProvider { public Silence(WaveFormat format){WaveFormat=format;} public WaveFormat WaveFormat{get;} public int Read(byte[] buffer,int offset,int count){Array.Clear(buffer,offset,count);return count;} }
 public static class Program {
  public static readonly string AppRoot=Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
  static string SettingsPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClassNest","settings.json");
  public static Settings Load(){return File.Exists(SettingsPath)?new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(SettingsPath)):new Settings();}
  public static void Save(Settings settings){Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));File.WriteAllText(SettingsPath,new JavaScriptSerializer().Serialize(settings));}
  /// <summary>
  /// Anything but an absolute http or https URL, such as a mailto or relative link, is dropped
  /// without a message.
  /// </summary>
  public static void Open(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out Uri uri) || (uri.Scheme!=Uri.UriSchemeHttp && uri.Scheme!=Uri.UriSchemeHttps))return;if(Environment.OSVersion.Platform==PlatformID.Win32NT)Process.Start(new ProcessStartInfo(url){UseShellExecute=true});else Process.Start(new ProcessStartInfo("xdg-open",Quote(url)){UseShellExecute=false});}
  public static string Quote(string text){return "\""+text+"\"";}
  /// <summary>
  /// Each invalid file-name character becomes "_", null becomes "", and outer spaces go, so "
  /// Math/Art " gives "Math_Art".
  /// </summary>
  public static string Clean(string text){return string.Join("_",(text??"").Split(Path.GetInvalidFileNameChars())).Trim();}
  public static string CategoryFolder(string category){return string.IsNullOrWhiteSpace(category)?"Classes":Clean(category);}
  public static void RegisterRecording(Settings settings,Payload input,string path){
   if(string.IsNullOrEmpty(settings.BackupUrl))return;
   using(var web=new WebClient()){web.Headers[HttpRequestHeader.ContentType]="application/json";web.UploadString(settings.BackupUrl,new JavaScriptSerializer().Serialize(new{input.title,input.children,input.category,device=settings.DeviceName,link=new Uri(path).AbsoluteUri}));}
  }
  [STAThread] public static void Main(string[] args){
   Application.EnableVisualStyles();
   try{
    var settings=Load();
    if(args.Length==0)Application.Run(new SettingsForm(settings));
    else if(args[0]=="--backup"){string file=Path.Combine(settings.OutputFolder,"Backups","backup_"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+".json");Directory.CreateDirectory(Path.GetDirectoryName(file));using(var web=new WebClient())web.DownloadFile(settings.BackupUrl,file);MessageBox.Show("Backup saved to:\n"+file,"Mirotix");}
    else{
     // The argument is escaped JSON after a scheme prefix; the JSON starts at the first '{', and
     // text without one throws into the message box.
     string link=Uri.UnescapeDataString(args[0]);
     var input=args[0]=="--test"?new Payload{children="Test",title="10 second test",end=(DateTime.UtcNow.AddSeconds(10)-new DateTime(1970,1,1)).TotalMilliseconds}:new JavaScriptSerializer().Deserialize<Payload>(link.Substring(link.IndexOf('{')));
     // No leaves settings unchanged; a payload with end 0 only connects backups, so Main returns
     // before recording or opening anything.
     if(!string.IsNullOrEmpty(input.backupUrl)){bool connect=MessageBox.Show("Connect backups to "+input.backupUrl+"?\nEach recording's class, child and computer name will be sent there.","Mirotix",MessageBoxButtons.YesNo)==DialogResult.Yes;if(connect){settings.BackupUrl=input.backupUrl;Save(settings);}if(input.end==0){if(connect)MessageBox.Show("Backups are connected. Recordings will be listed in Mirotix Sharing.","Mirotix");return;}}
     // The test run always records; without AutoRecord the page opens only if the link has not
     // opened it already.
     if(args[0]=="--test" || settings.AutoRecord)Application.Run(new RecordingForm(settings,input));
     else if(!input.alreadyOpened && !string.IsNullOrEmpty(input.url))Open(input.url);
    }
   }catch(Exception ex){MessageBox.Show(ex.Message,"Mirotix");}
  }
 }
}
