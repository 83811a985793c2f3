/*
 * Records the primary monitor, system output audio and, if enabled, the microphone for one class,
 * then combines them into a single MP4, and also provides the parent setup dialog. RecordingForm
 * checks the scheduled end when shown and starts capture on a worker thread. A one-second timer
 * then updates the status and calls Finish at the end time or when the screen recorder exits.
 * Finish stops ffmpeg and the audio captures, mixes the WAV files into the video with a second
 * ffmpeg run, and deletes the working folder. SettingsForm saves the shared Settings before any
 * test or backup launch.
 */
using System; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.IO; using System.Threading.Tasks; using System.Windows.Forms; using NAudio.Wave;
namespace ClassNestDesktop {
 public class RecordingForm:Form {
  /// <summary>
  /// end is the UTC time at which the timer saves the recording; Add 15 minutes moves it forward.
  /// </summary>
  Settings settings; Payload input; Label label; Button stop, extend; System.Windows.Forms.Timer timer; DateTime end; Process video; WasapiLoopbackCapture loop; WaveInEvent mic; WaveOutEvent silence;
  /// <summary>
  /// audioLock guards both writers, which capture callbacks write to and which RecordingStopped
  /// handlers or CleanupAudio dispose and null. The events let SaveRecording wait for each capture
  /// to stop.
  /// </summary>
  WaveFileWriter systemWriter, micWriter; System.Threading.ManualResetEvent systemStopped=new System.Threading.ManualResetEvent(false),micStopped=new System.Threading.ManualResetEvent(false); object audioLock=new object();
  /// <summary>
  /// started marks running capture, finishing a save in progress, and finished lets FormClosing
  /// allow the close. errors gathers ffmpeg stderr and audio failures for messages.
  /// </summary>
  string working,finalPath,systemPath,micPath,videoPath,ffmpeg; bool started,finishing,finished; System.Text.StringBuilder errors=new System.Text.StringBuilder();
  [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
  public RecordingForm(Settings settings,Payload input){this.settings=settings;this.input=input;Text="Mirotix · Recording";Size=new Size(460,165);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;TopMost=true;BackColor=Color.FromArgb(247,244,251);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.Manual;Location=new Point(Screen.PrimaryScreen.WorkingArea.Right-Width-15,Screen.PrimaryScreen.WorkingArea.Bottom-Height-15);label=new Label{Left=15,Top=15,Width=420,Height=65,Text="Preparing entire primary monitor recording…"};Controls.Add(label);stop=new Button{Left=15,Top=85,Width=180,Height=32,Text="Stop and save",Enabled=false};extend=new Button{Left=210,Top=85,Width=180,Height=32,Text="Add 15 minutes",Enabled=false};Controls.Add(stop);Controls.Add(extend);
   stop.Click+=async(s,e)=>await Finish();extend.Click+=(s,e)=>end=end.AddMinutes(15);timer=new System.Windows.Forms.Timer{Interval=1000};timer.Tick+=async(s,e)=>{
    label.Text="● Recording entire primary monitor\n"+input.children+" · "+input.title+"\nSaves at "+end.ToLocalTime().ToString("t");
    // Checking HasExited each tick catches a recorder exit within about a second and saves what
    // was captured.
    if(video!=null && video.HasExited){errors.AppendLine("Screen recorder exited unexpectedly.");await Finish();return;}
    if(DateTime.UtcNow>=end) await Finish();};
   Shown+=async(s,e)=>{
    try{
     // input.end is milliseconds since the Unix epoch, read as UTC.
     end=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(input.end);
     // Rejects an end already past or more than 24 hours away.
     if(end<=DateTime.UtcNow || end>DateTime.UtcNow.AddHours(24))throw new Exception("Open Join class close to its scheduled time. Recording can run for up to 24 hours.");
     // Changes the thread execution state for the recording; Finish and Cleanup reset it with
     // 0x80000000.
     SetThreadExecutionState(0x80000003);
     // Setup sleeps and touches disk, so it runs off the UI thread; the buttons and timer are
     // enabled only after it succeeds.
     await Task.Run(()=>StartCapture());
     started=true;stop.Enabled=extend.Enabled=true;timer.Start();
     // The class URL opens after capture starts, or in the catch block on failure, unless the
     // caller says it is already open.
     if(!input.alreadyOpened && !string.IsNullOrEmpty(input.url))Program.Open(input.url);
    }catch(Exception ex){Cleanup();if(!input.alreadyOpened && !string.IsNullOrEmpty(input.url))Program.Open(input.url);MessageBox.Show("The class has opened, but recording could not start: "+ex.Message+"\nAsk a parent to check ClassNest Recorder settings.","Mirotix");finished=true;Close();}};
   // Closing is cancelled until finished is set; while recording, the first attempt starts Finish,
   // whose own Close then succeeds.
   FormClosing+=async(s,e)=>{if(!finished){e.Cancel=true;if(started && !finishing)await Finish();}};
  }
  /// <summary>
  /// Redirected stdin lets ffmpeg be stopped by sending q; stderr lines go into errors, which is
  /// cleared once it passes 100000 characters.
  /// </summary>
  Process StartProcess(string arguments){var psi=new ProcessStartInfo(ffmpeg,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardError=true};var p=new Process{StartInfo=psi};p.ErrorDataReceived+=(s,e)=>{if(e.Data!=null){lock(errors){if(errors.Length>100000)errors.Clear();errors.AppendLine(e.Data);}}};p.Start();p.BeginErrorReadLine();return p;}
  /// <summary>
  /// The output path is OutputFolder\Recordings\category\children\id.mp4, with id built from a
  /// local timestamp, the cleaned title and six GUID characters; capture files stay in
  /// _in_progress\id until muxing succeeds.
  /// </summary>
  void StartCapture(){ffmpeg=Path.Combine(Program.AppRoot,"Recorder","ffmpeg.exe");if(!File.Exists(ffmpeg))throw new Exception("The recorder engine is missing. Run START_HERE.cmd again.");string kid=Path.Combine(settings.OutputFolder,"Recordings",Program.CategoryFolder(input.category),Program.Clean(input.children));Directory.CreateDirectory(kid);string id=DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")+"_"+Program.Clean(input.title)+"_"+Guid.NewGuid().ToString("N").Substring(0,6);finalPath=Path.Combine(kid,id+".mp4");working=Path.Combine(kid,"_in_progress",id);Directory.CreateDirectory(working);systemPath=Path.Combine(working,"system.wav");micPath=Path.Combine(working,"microphone.wav");videoPath=Path.Combine(working,"screen.mkv");
   // Free space must cover 700,000 bytes per remaining second plus 512 MiB: a two-hour class needs
   // 5,040,000,000 + 536,870,912 bytes, about 5.6 GB. UNC paths and an ArgumentException from
   // DriveInfo skip the check.
   if(!settings.OutputFolder.StartsWith(@"\\")){try{var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(kid)));if(drive.AvailableFreeSpace<(end-DateTime.UtcNow).TotalSeconds*700_000+512*1024*1024)throw new IOException("There is not enough disk space for this class recording.");}catch(ArgumentException){}}
   loop=new WasapiLoopbackCapture();systemWriter=new WaveFileWriter(systemPath,loop.WaveFormat);loop.DataAvailable+=(s,e)=>{lock(audioLock){if(systemWriter!=null)systemWriter.Write(e.Buffer,0,e.BytesRecorded);}};loop.RecordingStopped+=(s,e)=>{lock(audioLock){if(systemWriter!=null){systemWriter.Dispose();systemWriter=null;}}if(e.Exception!=null)errors.AppendLine("System audio: "+e.Exception.Message);systemStopped.Set();};
   // An output stream built from Silence in the loopback format starts before loopback capture and
   // is stopped in CleanupAudio.
   silence=new WaveOutEvent();silence.Init(new Silence(loop.WaveFormat));silence.Play();loop.StartRecording();
   // With Microphone on, the mic is written separately as 44.1 kHz 16-bit mono.
   if(settings.Microphone){mic=new WaveInEvent{WaveFormat=new WaveFormat(44100,16,1)};micWriter=new WaveFileWriter(micPath,mic.WaveFormat);mic.DataAvailable+=(s,e)=>{lock(audioLock){if(micWriter!=null)micWriter.Write(e.Buffer,0,e.BytesRecorded);}};mic.RecordingStopped+=(s,e)=>{lock(audioLock){if(micWriter!=null){micWriter.Dispose();micWriter=null;}}if(e.Exception!=null)errors.AppendLine("Microphone: "+e.Exception.Message);micStopped.Set();};mic.StartRecording();}
   var bounds=Screen.PrimaryScreen.Bounds;
   // The pad filter rounds width and height up to even numbers, which yuv420p x264 encoding needs,
   // so a 1365-pixel width becomes 1366.
   video=StartProcess("-hide_banner -loglevel warning -y -f gdigrab -framerate 15 -draw_mouse 1 -offset_x 0 -offset_y 0 -video_size "+bounds.Width+"x"+bounds.Height+" -i desktop -an -vf "+Program.Quote("pad=ceil(iw/2)*2:ceil(ih/2)*2")+" -c:v libx264 -preset ultrafast -crf 25 -pix_fmt yuv420p "+Program.Quote(videoPath));
   // Waiting one second lets an immediate ffmpeg failure be reported with its stderr.
   System.Threading.Thread.Sleep(1000);if(video.HasExited)throw new Exception("Screen capture failed. "+errors);
  }
  async Task Finish(){
   // Setting finishing first keeps FormClosing from starting a second save.
   finishing=true;timer.Stop();stop.Enabled=extend.Enabled=false;label.Text="● Saving your recording now. Please do not close this window.";
   try{
    // On failure the captured files stay in working, named in the message; finally always lets the
    // form close and resets the execution state.
    await Task.Run(()=>SaveRecording());
   }catch(Exception ex){Cleanup();MessageBox.Show("Recording could not be saved cleanly: "+ex.Message+"\n\nThe captured files are in:\n"+working,"Mirotix");}finally{finished=true;SetThreadExecutionState(0x80000000);Close();}
  }
  void SaveRecording(){
   // Sending q lets ffmpeg finalize screen.mkv; it gets 30 seconds before being killed.
   if(video!=null && !video.HasExited){video.StandardInput.WriteLine("q");video.StandardInput.Flush();if(!video.WaitForExit(30000))video.Kill();video.WaitForExit();}
   // Waits up to 5 seconds for RecordingStopped, which closes the WAV writer so its header is
   // complete before muxing.
   if(loop!=null){loop.StopRecording();systemStopped.WaitOne(5000);}
   if(mic!=null){mic.StopRecording();micStopped.WaitOne(5000);}
   CleanupAudio();
   // Both tracks are summed without normalization and limited to 0.95; apad extends audio with
   // silence so -shortest ends the output with the video.
   string mix=settings.Microphone?"[1:a][2:a]amix=inputs=2:duration=longest:normalize=0,alimiter=limit=0.95,apad[a]":"[1:a]apad[a]";
   // The video stream is copied without re-encoding; audio becomes 128 kbps AAC and faststart puts
   // the MP4 index first.
   string args="-hide_banner -loglevel error -y -i "+Program.Quote(videoPath)+" -i "+Program.Quote(systemPath)+(settings.Microphone?" -i "+Program.Quote(micPath):"")+" -filter_complex "+Program.Quote(mix)+" -map 0:v:0 -map "+Program.Quote("[a]")+" -c:v copy -c:a aac -b:a 128k -shortest -movflags +faststart "+Program.Quote(finalPath);
   // Muxing gets five minutes; a timeout or nonzero exit throws with working left in place.
   using(Process mux=StartProcess(args)){if(!mux.WaitForExit(300000)){mux.Kill();throw new Exception("Saving took too long. The captured files are retained in "+working);}mux.WaitForExit();if(mux.ExitCode!=0 || !File.Exists(finalPath))throw new Exception("Saving failed. Captured files remain in "+working+"\n"+errors);}
   File.WriteAllText(finalPath+".txt","Class: "+input.title+Environment.NewLine+"Child: "+input.children+Environment.NewLine+"Entire primary monitor; system output audio"+(settings.Microphone?" and microphone":"")+Environment.NewLine+"Capture starts on Join class. It stops at the scheduled end or Stop and save.");
   // The working folder is deleted and the recording registered only once the MP4 exists.
   Directory.Delete(working,true);Program.RegisterRecording(settings,input,finalPath);
  }
  /// <summary>
  /// Disposes devices, ignoring stop errors, then any writer still open under audioLock; nulling
  /// every field makes a second call do nothing.
  /// </summary>
  void CleanupAudio(){if(silence!=null){silence.Stop();silence.Dispose();silence=null;}if(loop!=null){try{loop.StopRecording();}catch{}loop.Dispose();loop=null;}if(mic!=null){try{mic.StopRecording();}catch{}mic.Dispose();mic=null;}lock(audioLock){if(systemWriter!=null){systemWriter.Dispose();systemWriter=null;}if(micWriter!=null){micWriter.Dispose();micWriter=null;}}}
  /// <summary>
  /// Best-effort teardown for failure paths: each step swallows its exceptions and ffmpeg gets 3
  /// seconds before being killed.
  /// </summary>
  void Cleanup(){try{CleanupAudio();}catch{}try{if(video!=null && !video.HasExited){video.StandardInput.WriteLine("q");if(!video.WaitForExit(3000))video.Kill();}}catch{}SetThreadExecutionState(0x80000000);}
  void OpenFolderClicked(object s,EventArgs e){Process.Start(new ProcessStartInfo(Path.GetDirectoryName(finalPath)){UseShellExecute=true});} void CloseClicked(object s,EventArgs e){Close();}
 }
 /// <summary>
 /// Edits Settings in place; every button saves first, so a test or backup run sees current values.
 /// </summary>
 public class SettingsForm:Form {
  public SettingsForm(Settings settings){Text="Mirotix · Parent recorder setup";Size=new Size(650,485);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
   Label info=new Label{Left=20,Top=20,Width=580,Height=45,Text="One-time parent setup. Kids press Join class.\nThe entire primary monitor is captured automatically."};Controls.Add(info);
   CheckBox auto=new CheckBox{Left=20,Top=80,Width=570,Text="Automatically record when Join class is pressed",Checked=settings.AutoRecord};CheckBox mic=new CheckBox{Left=20,Top=112,Width=570,Text="Include the student's microphone as well as system audio",Checked=settings.Microphone};Controls.Add(auto);Controls.Add(mic);
   // Browse starts from the typed path and replaces it only when the dialog returns OK.
   Controls.Add(new Label{Left=20,Top=151,Width=570,Text="Recordings and backups folder (local, synced cloud folder, or mapped drive)"});TextBox folder=new TextBox{Left=20,Top=179,Width=485,Text=settings.OutputFolder};Button browse=new Button{Left=515,Top=178,Width=95,Height=28,Text="Browse"};Controls.Add(folder);Controls.Add(browse);browse.Click+=(s,e)=>{using(var dlg=new FolderBrowserDialog{SelectedPath=folder.Text,Description="Choose a local folder or a Google Drive / OneDrive synced folder"})if(dlg.ShowDialog()==DialogResult.OK)folder.Text=dlg.SelectedPath;};
   Controls.Add(new Label{Left=20,Top=220,Width=570,Height=35,Text="Use the primary monitor and Windows default audio output for the meeting.\nRecording stops at the scheduled class end. Test this computer once before use."});
   Controls.Add(new Label{Left=20,Top=268,Width=570,Text="Computer name shown next to local recording links"});TextBox deviceName=new TextBox{Left=20,Top=294,Width=590,Text=settings.DeviceName};Controls.Add(deviceName);
   // Throws on an empty folder, creates it and stores its full path; a blank device name falls
   // back to the machine name. Callers show any exception in a message box.
   Action save=()=>{if(string.IsNullOrWhiteSpace(folder.Text))throw new Exception("Choose a folder.");Directory.CreateDirectory(folder.Text);settings.OutputFolder=Path.GetFullPath(folder.Text);settings.AutoRecord=auto.Checked;settings.Microphone=mic.Checked;settings.DeviceName=string.IsNullOrWhiteSpace(deviceName.Text)?Environment.MachineName:deviceName.Text.Trim();Program.Save(settings);};
   Button test=new Button{Left=20,Top=350,Width=185,Height=32,Text="Save and test 10 seconds"};Button ok=new Button{Left=225,Top=350,Width=185,Height=32,Text="Save settings"};Controls.Add(test);Controls.Add(ok);
   // Without a BackupUrl, a message is shown instead of launching the recorder with --backup.
   Button backup=new Button{Left=425,Top=350,Width=185,Height=32,Text="Back up now"};Controls.Add(backup);backup.Click+=(s,e)=>{try{save();if(string.IsNullOrEmpty(settings.BackupUrl))MessageBox.Show("Connect backups in the ClassNest website Sharing page first.","Mirotix");else Process.Start(Path.Combine(Program.AppRoot,"Recorder","ClassNestRecorder.exe"),"--backup");}catch(Exception ex){MessageBox.Show(ex.Message,"Mirotix");}};
   Controls.Add(new Label{Left=20,Top=405,Width=570,Height=35,Text="Connect recordings and backups in Mirotix Sharing. A synced folder\nuses Google Drive / OneDrive desktop sync; direct cloud APIs are not connected."});
   // Launches the recorder with --test after saving, without waiting for it.
   test.Click+=(s,e)=>{try{save();Process.Start(Path.Combine(Program.AppRoot,"Recorder","ClassNestRecorder.exe"),"--test");}catch(Exception ex){MessageBox.Show(ex.Message,"Mirotix");}};
   ok.Click+=(s,e)=>{try{save();MessageBox.Show("Settings saved.","Mirotix");}catch(Exception ex){MessageBox.Show(ex.Message,"Mirotix");}};
  }
 }
}
