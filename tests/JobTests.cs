/*
 * Drives SettingsForm, RecordingForm and Program.Main in-process with Application.Run, clicking
 * buttons from Shown handlers and WinForms timers, and answering dialogs through Answer. All tests
 * share one settings file and one opened-pages log, so each test saves its own settings before
 * acting and counts only its own URLs. Finished recordings are checked with ffprobe for streams
 * and length, and backups through a separately started website script and a real "--backup" run.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms; using ClassNestDesktop; using Xunit;
// The README's jobs through the program's own forms and Main, under Mono and Xvfb; settings and opened pages go to this run's own folder.
public class JobTests {
 /// <summary>
 /// Root is unique per run through a GUID; Stubs is three folders above AppRoot.
 /// </summary>
 static readonly string Root=Path.Combine(Path.GetTempPath(),"classnest-"+Guid.NewGuid().ToString("N")),Opened=Path.Combine(Root,"opened.txt"),Stubs=Path.Combine(Program.AppRoot,"..","..","..","stubs");
 /// <summary>
 /// Runs once before any test; environment variables set here are inherited by child processes such
 /// as xdg-open and the backup executable, and Mono places LocalApplicationData, hence the settings
 /// file, under XDG_DATA_HOME.
 /// </summary>
 static JobTests(){Directory.CreateDirectory(Root);File.WriteAllText(Opened,"");Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(Root,"data"));Environment.SetEnvironmentVariable("BROWSER",Path.Combine(Stubs,"browser"));Environment.SetEnvironmentVariable("OPENED",Opened);}
 static double Ms(double seconds)=>(DateTime.UtcNow.AddSeconds(seconds)-new DateTime(1970,1,1)).TotalMilliseconds;
 /// <summary>
 /// Members left out of the anonymous object are absent from the JSON, so the Payload keeps its
 /// defaults, e.g. end 0.
 /// </summary>
 static string Link(object payload)=>"classnest:"+Uri.EscapeDataString(new JavaScriptSerializer().Serialize(payload));
 /// <summary>
 /// Opening happens in another process, so this polls up to 20 × 0.5 s = 10 s for the URL, then
 /// counts exact matching lines; a URL that never appears costs the full 10 s and gives 0.
 /// </summary>
 static int OpenedCount(string url){for(int i=0;i<20 && !File.ReadAllLines(Opened).Contains(url);i++)Thread.Sleep(500);return File.ReadAllLines(Opened).Count(l=>l==url);}
 /// <summary>
 /// The default prefix "" matches any text, giving the first control of that type; no match throws.
 /// </summary>
 static T Find<T>(Form form,string start="") where T:Control=>form.Controls.OfType<T>().First(c=>c.Text.StartsWith(start));
 static string[] Recordings(string folder)=>Directory.Exists(folder)?Directory.GetFiles(folder,"*.mp4",SearchOption.AllDirectories):new string[0];
 /// <summary>
 /// Compact output gives lines like "stream|codec_type=video" and a final "format|duration=10.02".
 /// </summary>
 static string Probe(string file){var p=Process.Start(new ProcessStartInfo("ffprobe","-v error -show_entries stream=codec_type:format=duration -of compact "+Program.Quote(file)){UseShellExecute=false,RedirectStandardOutput=true});return p.StandardOutput.ReadToEnd();}
 /// <summary>
 /// The text after the last '=' is the format duration; invariant culture because ffprobe writes a
 /// '.' decimal point.
 /// </summary>
 static double Duration(string file)=>double.Parse(Probe(file).Split('=').Last(),System.Globalization.CultureInfo.InvariantCulture);
 // Runs act and answers each MessageBox or dialog that it opens with button, else closes it; returns "title: message" of each (Mono keeps the message in msgbox_text).
 static List<string> Answer(Action act,string button="Yes"){var seen=new List<string>();var timer=new System.Windows.Forms.Timer{Interval=300};timer.Tick+=(s,e)=>{foreach(var f in Application.OpenForms.Cast<Form>().Where(f=>!(f is RecordingForm||f is SettingsForm)).ToList()){seen.Add(f.Text+": "+f.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance)?.GetValue(f));var answer=f.Controls.OfType<Button>().FirstOrDefault(b=>b.Text.Replace("&","")==button);if(answer!=null)answer.PerformClick();else f.Close();}};timer.Start();try{act();}finally{timer.Dispose();}return seen;}

 /// <summary>
 /// The third entry in seen is the window that Browse opens, closed by Answer.
 /// </summary>
 [Fact] public void ParentSetupSavesShowsAgainAndRefusesAnEmptyFolder(){
  string folder=Path.Combine(Root,"setup","new folder");var form=new SettingsForm(new Settings());List<string> seen=null;
  // Clicks run inside Shown so message boxes open under a running message loop, where Answer's
  // timer can tick.
  form.Shown+=(s,e)=>{seen=Answer(()=>{Find<TextBox>(form).Text=folder;Find<CheckBox>(form,"Automatically").Checked=false;Find<CheckBox>(form,"Include").Checked=true;Find<Button>(form,"Save settings").PerformClick();
   Find<TextBox>(form).Text=" ";Find<Button>(form,"Save settings").PerformClick();Find<Button>(form,"Browse").PerformClick();});form.Close();};
  Application.Run(form);
  Assert.Equal(new[]{"Mirotix: Settings saved.","Mirotix: Choose a folder."},seen.Take(2));Assert.Equal(3,seen.Count);Assert.True(Directory.Exists(folder));
  // Program.Load reads the file just saved, proving the values survive a new form.
  var again=new SettingsForm(Program.Load());
  Assert.Equal(folder,Find<TextBox>(again).Text);Assert.False(Find<CheckBox>(again,"Automatically").Checked);Assert.True(Find<CheckBox>(again,"Include").Checked);
 }

 [Fact] public void SaveAndTestRecordsTenSeconds(){
  string folder=Path.Combine(Root,"test");var form=new SettingsForm(new Settings());
  form.Shown+=(s,e)=>{Find<TextBox>(form).Text=folder;Find<Button>(form,"Save and test").PerformClick();form.Close();};Application.Run(form);
  // A ".txt" beside an mp4 marks a finished recording; this waits up to 60 s for it.
  for(int i=0;i<60 && !Recordings(folder).Any(f=>File.Exists(f+".txt"));i++)Thread.Sleep(1000);
  string file=Recordings(folder).Single();
  // 7 to 13 s allows three seconds either side of the ten-second test.
  Assert.Contains("codec_type=video",Probe(file));Assert.Contains("codec_type=audio",Probe(file));Assert.InRange(Duration(file),7,13);
 }

 [Fact] public void JoinClassRecordsMixesExtendsStopsAndRegistersWithTheWebsite(){
  // Random.Next excludes its upper bound, so the port lies in 20000 to 39999.
  string folder=Path.Combine(Root,"join"),url="https://example.org/math";int port=new Random().Next(20000,40000);
  var site=Process.Start(new ProcessStartInfo("python3",Program.Quote(Path.Combine(Stubs,"website.py"))+" "+port){UseShellExecute=false});
  try{
   // The one-second sleep gives the website time to listen; "Kitchen PC" is checked later in the
   // backup listing.
   Thread.Sleep(1000);Program.Save(new Settings{OutputFolder=folder,DeviceName="Kitchen PC"});
   string connect=Link(new{backupUrl="http://127.0.0.1:"+port+"/recordings"}),asked="Mirotix: Connect backups to http://127.0.0.1:"+port+"/recordings?\nEach recording's class, child and computer name will be sent there.";
   // With end 0 and the answer No, only the question appears and BackupUrl stays null.
   Assert.Equal(new[]{asked},Answer(()=>Program.Main(new[]{connect}),"No"));Assert.Null(Program.Load().BackupUrl);
   Assert.Equal(new[]{asked,"Mirotix: Backups are connected. Recordings will be listed in Mirotix Sharing."},Answer(()=>Program.Main(new[]{connect})));
   // An empty list means no dialogs; AutoRecord defaults to true, so Ada's class records until its
   // end 4 s ahead.
   Assert.Empty(Answer(()=>Program.Main(new[]{Link(new{children="Ada",title="Fractions",category="Math",url,end=Ms(4)})})));
   Assert.Equal(1,OpenedCount(url));
   var settings=Program.Load();settings.Microphone=true;double end=Ms(3);
   var form=new RecordingForm(settings,new Payload{children="Bo",title="Fractions",category="Math",url=url,end=end});
   Button stop=Find<Button>(form,"Stop"),extend=Find<Button>(form,"Add");DateTime? added=null;string shown=null;
   // added?.AddSeconds(5) is null before the first click, so the comparison is false; after Add,
   // five seconds pass before the label is read and Stop is pressed.
   var timer=new System.Windows.Forms.Timer{Interval=500};timer.Tick+=(s,e)=>{if(added==null && extend.Enabled){extend.PerformClick();added=DateTime.UtcNow;}else if(DateTime.UtcNow>added?.AddSeconds(5) && stop.Enabled){shown=Find<Label>(form).Text;stop.PerformClick();}};
   timer.Start();Application.Run(form);timer.Dispose();
   // The expected save time, end plus 15 minutes, shows that Add extended the recording.
   Assert.Equal("● Recording entire primary monitor\nBo · Fractions\nSaves at "+new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(end).AddMinutes(15).ToLocalTime().ToString("t"),shown);
   string ada=Recordings(Path.Combine(folder,"Recordings","Math","Ada")).Single(),bo=Recordings(Path.Combine(folder,"Recordings","Math","Bo")).Single();
   // Bo's end was 3 s ahead, so a length over 4 s shows recording continued past it; a second
   // opening shows Bo's form opened the page too.
   Assert.InRange(Duration(ada),1,7);Assert.True(Duration(bo)>4);Assert.Contains("codec_type=audio",Probe(bo));Assert.Contains("system output audio and microphone",File.ReadAllText(bo+".txt"));Assert.Equal(2,OpenedCount(url));
   // Runs as its own process because the "--backup" path ends in a message box that would block;
   // the process is killed once a JSON file appears or after about 15 s.
   var backup=Process.Start(Path.Combine(Program.AppRoot,"Recorder","ClassNestRecorder.exe"),"--backup");string backups=Path.Combine(folder,"Backups");
   for(int i=0;i<30 && !(Directory.Exists(backups) && Directory.GetFiles(backups,"*.json").Any());i++)Thread.Sleep(500);
   Thread.Sleep(1000);backup.Kill();
   var listed=((System.Collections.IEnumerable)new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Directory.GetFiles(backups,"*.json").Single()))["recordings"]).Cast<Dictionary<string,object>>().ToList();
   // Both recordings are listed in order, with the file URIs RegisterRecording sends.
   Assert.Equal(new[]{new Uri(ada).AbsoluteUri,new Uri(bo).AbsoluteUri},listed.Select(r=>r["link"]));Assert.All(listed,r=>Assert.Equal("Kitchen PC",r["device"]));
  }finally{site.Kill();}
 }

 [Fact] public void JoinClassOutsideItsTimeSaysSoAndStillOpensTheClass(){
  string folder=Path.Combine(Root,"late"),url="https://example.org/late";Program.Save(new Settings{OutputFolder=folder});
  // end is a minute in the past, so recording is refused.
  var seen=Answer(()=>Program.Main(new[]{Link(new{children="Ada",title="History",url,end=Ms(-60)})}));
  Assert.StartsWith("Mirotix: The class has opened, but recording could not start: Open Join class close to its scheduled time.",seen.Single());
  Assert.Equal(1,OpenedCount(url));Assert.Empty(Recordings(folder));
 }

 [Fact] public void JoinClassWithAutoRecordOffOnlyOpensTheClassAndOnlyAWebPage(){
  string folder=Path.Combine(Root,"off");Program.Save(new Settings{OutputFolder=folder,AutoRecord=false});
  Program.Main(new[]{Link(new{children="Ada",title="Art",url="https://example.org/opened",end=Ms(60),alreadyOpened=true})});
  Program.Main(new[]{Link(new{children="Ada",title="Art",url="mailto:teacher@example.org",end=Ms(60)})});
  Program.Main(new[]{Link(new{children="Ada",title="Art",url="https://example.org/art",end=Ms(60)})});
  // The alreadyOpened link and the mailto link open nothing, and with AutoRecord off no output
  // folder is created.
  Assert.Equal(1,OpenedCount("https://example.org/art"));Assert.Equal(0,OpenedCount("https://example.org/opened"));Assert.DoesNotContain("mailto:teacher@example.org",File.ReadAllLines(Opened));Assert.False(Directory.Exists(folder));
 }
}
