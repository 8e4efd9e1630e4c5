/*
 * Runs the main window of an offline text-to-speech studio. The user can install a local model,
 * type a script, pick a voice, a target language and a speed, generate a WAV, then play or save
 * it. Long-running work goes to Task.Run through LocalModelEngine under one shared
 * CancellationTokenSource. While that source is non-null the form counts as busy, and
 * UpdateButtons locks the inputs. BeginOperation and FinishOperation always bracket that work.
 * Each new result is written to a temporary file, checked, and only then moved over
 * last-result.wav, so a cancelled or failed run keeps the previous audio. Acceptance and
 * CaptureAndCheck drive the same UI paths to produce screenshots and a PASS list.
 */
using System; using System.IO; using System.Drawing; using System.Windows.Forms; using System.Linq; using System.Collections.Generic; using System.Threading.Tasks; using System.Threading; namespace TalreRen.LocalTtsStudio {
/// <summary>
/// One window owns the engine, the preferences, the tray icon and the playback player, and it
/// disposes the player, the icons and the tray in Dispose.
/// </summary>
internal sealed class StudioForm: Form {
/// <summary>
/// The engine is rebuilt whenever Settings changes the model folder, so nothing else may keep a
/// reference to an older instance.
/// </summary>
Preferences preferences; LocalModelEngine engine; readonly TextBox input; readonly ComboBox voice, language; readonly TrackBar speed; readonly Label speedLabel, status, count, modelText, resultLabel; readonly ProgressBar progress;
readonly StudioButton generate= Theme.Button("Generate speech", true); readonly StudioButton play= Theme.Button("Play", false); readonly StudioButton stop= Theme.Button("Stop", false); readonly StudioButton save=
Theme.Button("Save WAV", false); readonly StudioButton cancel= Theme.Button("Cancel task", false); readonly StudioButton settings= Theme.Button("Settings", false); readonly StudioButton install=
Theme.Button("Install model", false); readonly StudioButton spoken= Theme.Button("Spoken text", false);
/// <summary>
/// A non-null operation is the single busy flag that UpdateButtons, PlayAudio and OnClosing check.
/// closingAfterCancel asks FinishOperation to close the window once a cancelled task has unwound.
/// resultPath is null whenever no playable result exists.
/// </summary>
NotifyIcon? tray; Icon? shellSmall; Icon? shellLarge; System.Media.SoundPlayer? player; CancellationTokenSource? operation; bool closingAfterCancel; bool shown; bool testing=false; string? resultPath; SpokenResult? spokenResult=null;
/// <summary>
/// SoundPlayer.Play returns at once and reports no end, so the end of playback is estimated as
/// start time plus the WAV's measured duration.
/// </summary>
readonly System.Windows.Forms.Timer playbackTimer; DateTime playbackEnds; double duration;
/// <summary>
/// The speed label starts at 1.00× to match the track bar's default value of 100.
/// </summary>
public StudioForm(bool test=false){ preferences=Preferences.Load(); input=new TextBox(); voice=new StudioComboBox(); language=new StudioComboBox(); speed=new TrackBar(); speedLabel=Theme.Label("1.00×",false);
 status=Theme.Label("",false); count=Theme.Label("0 / 50,000 characters",true); modelText=Theme.Label("",false); resultLabel=Theme.Label("Your audio will appear here.",true); progress=new ProgressBar(); playbackTimer=new System.Windows.Forms.Timer(); testing=test;
 Theme.Style(this); Text="Local TTS Studio · AI Craft Pad"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(940,720); MinimumSize=new Size(800,680);
 // BuildUi must run before LoadPreferences, because Select reads the combo box items that BuildUi
 // adds. Spoken-text metadata from the last run is loaded if possible, and a missing or unreadable
 // JSON file simply leaves spokenResult null.
 engine=new LocalModelEngine(preferences.ModelFolder); BuildUi(); LoadPreferences(); BuildTray(); KeyPreview=true; KeyDown+=(s,e)=>{if(e.KeyCode==Keys.F1){using(var guide=new InformationForm(false))guide.ShowDialog(this); e.Handled=true;}}; resultPath=AppPaths.InData("last-result.wav"); try{if(File.Exists(AppPaths.InData("last-result.json")))spokenResult=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SpokenResult>(File.ReadAllText(AppPaths.InData("last-result.json")));}catch{}
  // A previous WAV whose header cannot be parsed is treated as absent: resultPath becomes null, so
  // Play and Save stay disabled.
  if(File.Exists(resultPath)){try{duration=WavDuration(resultPath); resultLabel.Text="Previous result · "+DurationText(duration);}catch{resultPath=null;}} else resultPath=null; UpdateState();
 // A saved draft longer than the 50,000-character limit is cut to that limit, and any read error
 // leaves the box empty. The 200 ms timer polls for the estimated playback end. Minimizing hides
 // the window to the tray only when that preference is set and not in test mode.
 try{if(File.Exists(AppPaths.InData("draft.txt"))){var saved=File.ReadAllText(AppPaths.InData("draft.txt"));input.Text=saved.Substring(0,Math.Min(input.MaxLength,saved.Length));}}catch{} playbackTimer.Interval=200; playbackTimer.Tick+=(s,e)=>{if(DateTime.Now>=playbackEnds){StopPlayback(); status.Text="Playback finished. Save the WAV to keep a copy.";}}; Resize+=(s,e)=>{if(!testing && preferences.MinimizeToTray && WindowState==FormWindowState.Minimized)Hide();}; FormClosing+=OnClosing; }
/// <summary>
/// Windows raises Shown once and paints the whole window even off screen; Mono raises it at every Show
/// and paints only what the X server exposes, so the first Show paints every control once.
/// </summary>
protected override void OnShown(EventArgs e){if(shown)return;shown=true;foreach(Control control in Descendants(this))control.Refresh();base.OnShown(e);}
/// <summary>
/// OnHandleCreated can run again if the handle is recreated, so the icons are created once with ??=
/// and handed to ShellIdentity.Apply on each new handle.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e); shellSmall??=AppPaths.Icon(16); shellLarge??=AppPaths.Icon(48); ShellIdentity.Apply(Handle,shellSmall,shellLarge);}

/// <summary>
/// The root table has seven rows. Only row 2, the script editor, takes a percentage (100%), so it
/// absorbs all spare height while the other rows size to their content.
/// </summary>
void BuildUi(){SuspendLayout(); var root=Theme.Table(1); root.AutoSize=false; root.Padding=new Padding(24); root.RowCount=7; for(int i=0;i<7;i++)root.RowStyles.Add(new RowStyle(i==2?SizeType.Percent:SizeType.AutoSize,i==2?100:0)); Controls.Add(root);
 var header=Theme.Table(3); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); header.Margin=new Padding(0,0,0,18);
 var logo=new PictureBox{Image=AppPaths.Logo(), SizeMode=PictureBoxSizeMode.Zoom, Size=new Size(48,48), Margin=new Padding(0,4,14,0), AccessibleName="Local TTS Studio icon"}; var titles=Theme.Table(1); var title=Theme.Label("Local TTS Studio",false);title.Font=new Font("Segoe UI Semibold",22); title.Margin=new Padding(0,0,0,2); titles.Controls.Add(title);titles.Controls.Add(Theme.Label("AI CRAFT PAD  /  Private speech, on your computer",true));
 settings.Click+=(s,e)=>ShowSettings();
 var links=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=false,Margin=Padding.Empty};
 var help=Theme.Button("Help",false);var helpMenu=new ContextMenuStrip();helpMenu.Items.Add("User guide (F1)",null,(s,e)=>{using(var f=new InformationForm(false))f.ShowDialog(this);});helpMenu.Items.Add("About Local TTS Studio",null,(s,e)=>{using(var f=new InformationForm(true))f.ShowDialog(this);});helpMenu.Items.Add("Full licenses",null,(s,e)=>{using(var f=new LicenseForm())f.ShowDialog(this);});help.Click+=(s,e)=>helpMenu.Show(help,new Point(0,help.Height)); links.Controls.Add(help); settings.Margin=Padding.Empty; links.Controls.Add(settings);
 header.Controls.Add(logo,0,0); header.Controls.Add(titles,1,0); header.Controls.Add(links,2,0); root.Controls.Add(header,0,0);
 var banner=Theme.Table(2); banner.BackColor=Theme.Surface; banner.Padding=new Padding(16); banner.Margin=new Padding(0,0,0,18); banner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); banner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
 // The banner button calls InstallAsync with confirmation, so a confirmation dialog appears before
 // any download.
 modelText.Dock=DockStyle.Fill;modelText.AutoSize=true;modelText.Margin=new Padding(0,2,16,0); install.Margin=Padding.Empty; install.Click+=async (s,e)=>await InstallAsync(true); banner.Controls.Add(modelText,0,0); banner.Controls.Add(install,1,0); root.Controls.Add(banner,0,1);
 var scriptPanel=Theme.Table(1); scriptPanel.AutoSize=false;scriptPanel.RowCount=2;scriptPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));scriptPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100));scriptPanel.Margin=new Padding(0,0,0,18);
 var scriptHeader=Theme.Table(2);scriptHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));scriptHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));scriptHeader.Controls.Add(Theme.Label("YOUR SCRIPT",false),0,0);count.Anchor=AnchorStyles.Right;scriptHeader.Controls.Add(count,1,0);scriptPanel.Controls.Add(scriptHeader,0,0);
 // Each edit refreshes the counter and re-evaluates Generate, which needs non-whitespace text. For
 // example, 1234 characters display as "1,234 / 50,000 characters" under an English culture.
 input.Multiline=true; input.AcceptsReturn=true; input.AcceptsTab=false;input.ScrollBars=ScrollBars.Vertical;input.Dock=DockStyle.Fill;input.BackColor=Theme.Surface;input.ForeColor=Color.White;input.BorderStyle=BorderStyle.FixedSingle;input.MaxLength=50000;input.Margin=Padding.Empty;input.Font=new Font("Segoe UI",11); input.AccessibleName="Text to generate"; input.TextChanged+=(s,e)=>{count.Text=input.Text.Length.ToString("N0")+" / 50,000 characters"; UpdateButtons();}; scriptPanel.Controls.Add(input,0,1); root.Controls.Add(scriptPanel,0,2);
 var options=Theme.Table(3); options.Margin=new Padding(0,0,0,18); options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30)); options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30)); options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
 // Each Choice pairs the code sent to the engine and stored in preferences with a display label:
 // voice codes F1–F5 and M1–M5, and language codes en, ru, es, fr and de.
 AddField(options,0,"VOICE",voice); AddField(options,1,"SPEAK IN",language); for(int i=1;i<=5;i++)voice.Items.Add(new Choice("F"+i,"Female "+i+" · F"+i)); for(int i=1;i<=5;i++)voice.Items.Add(new Choice("M"+i,"Male "+i+" · M"+i)); foreach(var value in new[]{new Choice("en","English"),new Choice("ru","Russian"),new Choice("es","Spanish"),new Choice("fr","French"),new Choice("de","German")})language.Items.Add(value);
 var speedPanel=Theme.Table(1); speedPanel.Controls.Add(Theme.Label("SPEED",false)); var speedRow=Theme.Table(2);speedRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));speedRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
 // The track bar works in hundredths, from 50 to 150, which maps to 0.50× to 1.50×. A value of 105
 // shows "1.05×", and the invariant culture keeps the decimal point whatever the system locale.
 speed.Minimum=50;speed.Maximum=150;speed.Value=100;speed.SmallChange=5;speed.LargeChange=10;speed.TickStyle=TickStyle.None;speed.AutoSize=false;speed.Height=32;speed.Dock=DockStyle.Fill;speed.Margin=Padding.Empty; speed.AccessibleName="Speech speed"; speed.BackColor=Theme.Background; speed.ValueChanged+=(s,e)=>speedLabel.Text=(speed.Value/100.0).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+"×";
 speedLabel.Anchor=AnchorStyles.Left;speedLabel.Margin=new Padding(8,4,0,0);speedRow.Controls.Add(speed,0,0);speedRow.Controls.Add(speedLabel,1,0);speedPanel.Controls.Add(speedRow);options.Controls.Add(speedPanel,2,0); root.Controls.Add(options,0,3);
 var commands=Theme.Table(3); commands.Margin=new Padding(0,0,0,16); commands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); commands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); generate.Click+=async (s,e)=>await GenerateAsync();
 cancel.Click+=(s,e)=>CancelOperation(); cancel.Enabled=false; commands.Controls.Add(generate,0,0); commands.Controls.Add(cancel,1,0); root.Controls.Add(commands,0,4); spoken.Anchor=AnchorStyles.Right; spoken.Margin=Padding.Empty; spoken.Click+=(s,e)=>ShowSpokenText(); commands.Controls.Add(spoken,2,0);
 var resultBar=Theme.Table(4); resultBar.BackColor=Theme.Surface; resultBar.Padding=new Padding(14); resultBar.Margin=new Padding(0,0,0,14);
 resultBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); for(int i=1;i<4;i++)resultBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); resultLabel.Anchor=AnchorStyles.Left; resultLabel.Margin=new Padding(0,0,12,0); resultBar.Controls.Add(resultLabel,0,0);
 play.Click+=(s,e)=>PlayAudio(); stop.Click+=(s,e)=>StopPlayback(); save.Click+=(s,e)=>SaveAudio(); save.Margin=Padding.Empty;
 resultBar.Controls.Add(play,1,0);resultBar.Controls.Add(stop,2,0);resultBar.Controls.Add(save,3,0);root.Controls.Add(resultBar,0,5);
 var footer=Theme.Table(1);status.Margin=new Padding(0,0,0,8);status.Dock=DockStyle.Fill;status.AutoSize=true;
 footer.Controls.Add(status);progress.Dock=DockStyle.Fill;progress.Height=6;progress.Margin=Padding.Empty;footer.Controls.Add(progress);root.Controls.Add(footer,0,6);
 ResumeLayout(true);
}
/// <summary>
/// Each combo box is owner-drawn, and its row height follows its font: a font 15 px tall gives an
/// ItemHeight of 25 and a row height of 37. DrawItem receives Index −1 for the closed box's face,
/// so the selected item is drawn there instead.
/// </summary>
void AddField(TableLayoutPanel root,int column,string title,ComboBox box){var panel=Theme.Table(1);panel.RowCount=2;panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));var selectionRow=new RowStyle(SizeType.Absolute,38);panel.RowStyles.Add(selectionRow);panel.Margin=new Padding(0,0,18,0);panel.Controls.Add(Theme.Label(title,false),0,0);box.DropDownStyle=ComboBoxStyle.DropDownList;box.Dock=DockStyle.Top;box.Margin=Padding.Empty;box.BackColor=Theme.Surface;box.ForeColor=Color.White;box.FlatStyle=FlatStyle.Flat;box.AccessibleName=title;box.DrawMode=DrawMode.OwnerDrawFixed;box.ItemHeight=26;box.FontChanged+=(s,e)=>{box.ItemHeight=box.Font.Height+10;selectionRow.Height=box.ItemHeight+12;box.Invalidate();};box.DrawItem+=(s,e)=>{using(var brush=new SolidBrush((e.State&DrawItemState.Selected)!=0?Theme.Border:Theme.Surface))e.Graphics.FillRectangle(brush,e.Bounds);var item=e.Index>=0?box.Items[e.Index]:box.SelectedItem;if(item!=null)TextRenderer.DrawText(e.Graphics,item.ToString(),box.Font,Rectangle.Inflate(e.Bounds,-6,0),Color.White,TextFormatFlags.VerticalCenter);};panel.Controls.Add(box,0,1);root.Controls.Add(panel,column,0);}
void BuildTray(){var menu=new ContextMenuStrip();menu.Items.Add("Open Local TTS Studio",null,(s,e)=>Restore());menu.Items.Add("Play last result",null,(s,e)=>PlayAudio());
 // The tray menu holds four entries including the separator, which Acceptance checks. The tray is
 // created hidden in test mode.
 menu.Items.Add(new ToolStripSeparator());menu.Items.Add("Exit",null,(s,e)=>Close());tray=new NotifyIcon{Icon=Icon,Text="AI Craft Pad · Local TTS Studio",ContextMenuStrip=menu,Visible=!testing};tray.DoubleClick+=(s,e)=>Restore();}
void Restore(){Show();WindowState=FormWindowState.Normal;Activate();}
void LoadPreferences(){Select(voice,preferences.Voice);Select(language,preferences.Language);speed.Value=preferences.Speed;}
/// <summary>
/// An unknown or missing code falls back to the first item, so a stale preference still leaves
/// something selected.
/// </summary>
static void Select(ComboBox box,string code){box.SelectedItem=box.Items.Cast<Choice>().FirstOrDefault(choice=>choice.Code==code)??box.Items[0];}
/// <summary>
/// All three selections are read back as Choice codes, so both boxes must already have a selected
/// item, which Select guarantees.
/// </summary>
void SavePreferences(){preferences.Voice=((Choice)voice.SelectedItem!).Code;preferences.Language=((Choice)language.SelectedItem!).Code;preferences.Speed=speed.Value;preferences.Save();}
/// <summary>
/// Install repair and Generate both depend on engine.ModelReady, so this runs after construction,
/// after a settings change and after a successful install.
/// </summary>
void UpdateState(){var ready=engine.ModelReady;modelText.Text=ready?"MODEL READY · OFFLINE\nSpeech and translation run on this computer.":"START HERE · ONE-TIME DOWNLOAD\nInstall the free model (401 MB), then work offline.";install.Text=ready?"Verify / repair":"Install model";status.Text=ready?"Choose Speak in. Text is translated locally before speech.":"Internet is needed only to download or repair the model.";UpdateButtons();}
/// <summary>
/// Busy state disables every input and leaves only Cancel active. Play and Save also need the
/// result file to still exist on disk, and Spoken text additionally needs the metadata loaded with
/// it.
/// </summary>
void UpdateButtons(){bool busy=operation!=null;bool ready=resultPath!=null&&File.Exists(resultPath);generate.Enabled=!busy&&engine!=null&&engine.ModelReady&&!string.IsNullOrWhiteSpace(input.Text);cancel.Enabled=busy;settings.Enabled=!busy;install.Enabled=!busy;voice.Enabled=!busy;language.Enabled=!busy;speed.Enabled=!busy;input.ReadOnly=busy;play.Enabled=!busy&&ready;save.Enabled=!busy&&ready;stop.Enabled=playbackTimer.Enabled;spoken.Enabled=!busy&&ready&&spokenResult!=null;}
/// <summary>
/// Paths are made absolute before saving. A new engine is created for the chosen model folder, and
/// SavePreferences also stores the current voice, language and speed.
/// </summary>
void ShowSettings(){using(var dialog=new SettingsForm(preferences)){if(dialog.ShowDialog(this)==DialogResult.OK){preferences.ModelFolder=Path.GetFullPath(dialog.Model.Text.Trim());preferences.OutputFolder=Path.GetFullPath(dialog.Output.Text.Trim());preferences.MinimizeToTray=dialog.Tray.Checked;preferences.AutoPlay=dialog.AutoPlay.Checked;preferences.SourceLanguage=((Choice)dialog.Source.SelectedItem!).Code;engine=new LocalModelEngine(preferences.ModelFolder);try{SavePreferences();UpdateState();}catch(Exception exception){Error("Could not save settings",exception);}}}}
/// <summary>
/// ReportProgress is called from worker threads: value is a percentage, or negative to leave the
/// bar unchanged, and stage is an optional status text.
/// </summary>
void ReportProgress(int value,string? stage){
 // Reports arriving after the window is disposed, or before it has a handle, are dropped.
 if(IsDisposed||!IsHandleCreated)return;
 // The work is marshalled to the UI thread. Reports that land after FinishOperation has cleared
 // operation are ignored. The first numeric report switches the marquee to a determinate bar. An
 // InvalidOperationException from a handle destroyed between the check and the call is swallowed.
 try{BeginInvoke(new Action(()=>{if(operation==null)return;if(value>=0){progress.Style=ProgressBarStyle.Blocks;progress.Value=value;}if(stage!=null)status.Text=stage;}));}catch(InvalidOperationException){}
}
/// <summary>
/// Playback is stopped before any task starts. The marquee runs until ReportProgress supplies a
/// number.
/// </summary>
void BeginOperation(string message){StopPlayback();operation=new CancellationTokenSource();progress.Value=0;progress.Style=ProgressBarStyle.Marquee;status.Text=message;UpdateButtons();}
/// <summary>
/// When closing was requested during the task, Close runs again here; operation is now null, so
/// OnClosing lets the window close.
/// </summary>
void FinishOperation(){progress.Style=ProgressBarStyle.Blocks;operation!.Dispose();operation=null;UpdateButtons();if(closingAfterCancel)Close();}
/// <summary>
/// This only signals the token, and the running task notices it at its next check. Disabling Cancel
/// prevents repeated requests in the meantime.
/// </summary>
void CancelOperation(){if(operation==null)return;cancel.Enabled=false;status.Text="Cancelling…";operation.Cancel();}
async Task InstallAsync(bool confirm){if(operation!=null)return;
 if(confirm&&MessageBox.Show(this,"Download or verify the Supertonic 3 model in:\n"+engine.ModelFolder+
 "\n\nDownload: 401 MB. Required free space: 1 GB.\nLicense: OpenRAIL-M (included in Settings → Licenses).\nNo account or payment is needed.","Set up local speech",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;
 BeginOperation("Checking model files…");
 // Even a successful Install is followed by a check of ModelReady, so a partly downloaded model is
 // reported as a failure that can be resumed.
 try{await Task.Run(()=>engine.Install(operation!.Token,ReportProgress));if(!engine.ModelReady)throw new IOException("The model is incomplete. Choose Verify / repair to resume.");UpdateState();progress.Value=100;status.Text="Model verified. Ready to generate offline.";}
 catch(OperationCanceledException){status.Text="Download cancelled. Choose Install model to resume.";}
 catch(Exception exception){Error("Model setup failed",exception);}
 finally{FinishOperation();}}
/// <summary>
/// Returns true only when new audio replaced the last result. Acceptance relies on this value.
/// </summary>
async Task<bool> GenerateAsync(){if(operation!=null)return false;
 string text=input.Text.Trim();
 if(text.Length==0){status.Text="Enter some text first.";return false;}
 if(!engine.ModelReady){status.Text="Install or repair the model first.";return false;}
 // Length is measured after trimming, against the text box's MaxLength.
 if(text.Length>input.MaxLength){status.Text="Use no more than 50,000 characters per generation.";return false;}
 // Selections are read on the UI thread here, because the worker lambdas below must not touch
 // controls.
 var selectedVoice=((Choice)voice.SelectedItem!).Code;var selectedLanguage=((Choice)language.SelectedItem!).Code;var selectedSpeed=speed.Value;
 // Using a GUID name keeps each render separate from last-result.wav until it has been verified.
 BeginOperation("Loading the local speech model…");bool generated=false;string temporary=AppPaths.InData("render-"+Guid.NewGuid().ToString("N")+".wav");
 try{
  // This replaces BeginOperation's message immediately, because source detection is the first
  // step.
  status.Text="Detecting the source language locally…";
  var plan=await Task.Run(()=>engine.Plan(text,preferences.SourceLanguage,selectedLanguage,operation!.Token));
  // When translation models are missing, the user is asked before downloading, with the size
  // rounded up to whole MB: 12,300,000 bytes shows as 13 MB. In test mode an exception is thrown
  // instead of showing a dialog.
  if(plan.missing_keys.Length>0){
   if(testing)throw new IOException("Acceptance fixture is missing translation models.");
   if(MessageBox.Show(this,"Download the free local translator for "+plan.source.ToUpperInvariant()+" → "+selectedLanguage.ToUpperInvariant()+"?\n\nDownload: "+Math.Ceiling(plan.download_bytes/1000000.0)+" MB.\nYour text stays on this computer. After this download, translation works offline.","Set up local translation",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)
   {status.Text="Translation setup cancelled. Your previous audio is available.";return false;}
        await Task.Run(()=>engine.InstallTranslation(plan.source,selectedLanguage,operation!.Token,ReportProgress));
  }
  // Cancellation is checked again between installing the translator and starting synthesis.
  operation!.Token.ThrowIfCancellationRequested();
  await Task.Run(()=>engine.Generate(text,selectedVoice,selectedLanguage,selectedSpeed,temporary,operation!.Token,ReportProgress,plan.source));
  // The engine writes the spoken text next to the audio as temporary + ".json". It is checked
  // against the requested target language before the WAV is accepted.
  var result=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SpokenResult>(File.ReadAllText(temporary+".json"));
  if(result==null||result.target!=selectedLanguage||String.IsNullOrWhiteSpace(result.text))throw new IOException("The spoken text could not be verified.");
  // WavDuration also acts as a validity check: a malformed file throws here, before the last
  // result is touched.
  var measured=WavDuration(temporary);string final=AppPaths.InData("last-result.wav");
  // The verified render replaces last-result.wav, or is moved in when none exists, so the finally
  // block finds no temporary WAV left to delete.
  if(File.Exists(final))File.Replace(temporary,final,null);else File.Move(temporary,final);resultPath=final;duration=measured;progress.Value=100;resultLabel.Text="Ready · "+DurationText(duration)+" · WAV";status.Text="Speech generated locally. Play it or save a WAV copy.";spokenResult=result;
  // If the metadata cannot be written, the old JSON is deleted, so the next start cannot pair
  // stale spoken text with the new audio.
  try{File.WriteAllText(AppPaths.InData("last-result.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result),System.Text.Encoding.UTF8);}catch(Exception ex){AppPaths.Log(ex);File.Delete(AppPaths.InData("last-result.json"));}
  try{SavePreferences();}catch(Exception ex){AppPaths.Log(ex);}   // the completed audio is the requirement; a locked settings file must not erase it
  generated=true;return true;
 }
 catch(OperationCanceledException){status.Text="Generation cancelled. Your previous audio is still available.";return false;}
 catch(Exception exception){Error("Generation failed",exception);return false;}
 finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch{}try{if(File.Exists(temporary+".json"))File.Delete(temporary+".json");}catch{}FinishOperation();if(!closingAfterCancel&&preferences.AutoPlay&&generated)PlayAudio();}
}
/// <summary>
/// The dialog shows the text the engine actually spoke, which can be a translation and differ from
/// the script box.
/// </summary>
void ShowSpokenText(){if(spokenResult==null)return;using(var form=new Form()){Theme.Style(form);form.Text="Spoken text · "+spokenResult.source.ToUpperInvariant()+" → "+spokenResult.target.ToUpperInvariant();form.ClientSize=new Size(640,420);form.MinimumSize=new Size(400,300);form.Padding=new Padding(20);form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=spokenResult.text,BackColor=Theme.Surface,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle});form.ShowDialog(this);}}
/// <summary>
/// Durations under an hour show as minutes and seconds, so 75 s gives "1:15"; from an hour up the
/// hours are added, so 3725 s gives "1:02:05".
/// </summary>
static string DurationText(double seconds){var time=TimeSpan.FromSeconds(seconds);return time.ToString(seconds>=3600?@"h\:mm\:ss":@"m\:ss");}
/// <summary>
/// WavDuration walks the RIFF chunks after checking the RIFF and WAVE tags, skipping the pad byte
/// after odd-sized chunks. In "fmt " it skips the format, channel count and sample rate and keeps
/// the byte rate, so the data size divided by it gives seconds: 441,000 bytes at 88,200 bytes/s
/// gives 5.0. A chunk running past the end of the file, or a missing rate or data chunk, throws.
/// </summary>
internal static double WavDuration(string path){using(var reader=new BinaryReader(File.OpenRead(path))){if(System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4))!="RIFF")throw new IOException("Invalid WAV header.");reader.ReadUInt32();if(System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4))!="WAVE")throw new IOException("Invalid WAV format.");uint rate=0,dataSize=0;while(reader.BaseStream.Position+8<=reader.BaseStream.Length){string id=System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));uint size=reader.ReadUInt32();long next=reader.BaseStream.Position+size+(size%2);if(next>reader.BaseStream.Length)throw new IOException("The WAV file is incomplete.");if(id=="fmt "&&size>=16){reader.ReadUInt16();reader.ReadUInt16();reader.ReadUInt32();rate=reader.ReadUInt32();}if(id=="data")dataSize=size;reader.BaseStream.Position=next;}if(rate==0||dataSize==0)throw new IOException("The engine produced no audio.");return(double)dataSize/rate;}}
/// <summary>
/// Starting playback always stops any earlier player first. Stop's state comes from the timer, so
/// UpdateButtons enables it only after the timer has started.
/// </summary>
void PlayAudio(){if(resultPath==null||operation!=null)return;try{StopPlayback();player=new System.Media.SoundPlayer(resultPath);player.Load();player.Play();playbackEnds=DateTime.Now.AddSeconds(duration);playbackTimer.Start();status.Text="Playing · "+DurationText(duration);UpdateButtons();}catch(Exception exception){Error("Playback failed — check your Windows audio output",exception);}}
/// <summary>
/// The status message changes only when playback was actually running, so calls made from
/// BeginOperation or OnClosing stay silent when nothing was playing.
/// </summary>
void StopPlayback(){bool wasPlaying=playbackTimer.Enabled;playbackTimer.Stop();if(player!=null){player.Stop();player.Dispose();player=null;}stop.Enabled=false;if(wasPlaying)status.Text="Playback stopped.";}
/// <summary>
/// The comparison of full paths ignores case, and a target that is the result file itself is left
/// untouched. Any other target is overwritten, because the save dialog has already asked.
/// </summary>
internal void SaveTo(string path){if(resultPath==null)throw new IOException("Generate audio first.");if(string.Equals(Path.GetFullPath(path),Path.GetFullPath(resultPath),StringComparison.OrdinalIgnoreCase))return;File.Copy(resultPath,path,true);}
void SaveAudio(){using(var picker=new SaveFileDialog{Title="Save speech as WAV",Filter="WAV audio (*.wav)|*.wav",FileName="speech.wav",DefaultExt="wav",AddExtension=true,InitialDirectory=Directory.Exists(preferences.OutputFolder)?preferences.OutputFolder:"",OverwritePrompt=true}){
 // The folder of the last save becomes the dialog's starting folder next time.
 if(picker.ShowDialog(this)!=DialogResult.OK)return;try{SaveTo(picker.FileName);preferences.OutputFolder=Path.GetDirectoryName(picker.FileName)!;SavePreferences();status.Text="Saved: "+Path.GetFileName(picker.FileName);}catch(Exception exception){Error("Could not save WAV",exception);}}}
/// <summary>
/// Every failure is logged and reported in the status line. The message box is skipped in test mode
/// so automated runs never block.
/// </summary>
void Error(string title,Exception ex){AppPaths.Log(ex);status.Text=title+". You can retry.";if(!testing)MessageBox.Show(this,ex.Message,title,MessageBoxButtons.OK,MessageBoxIcon.Error);}
/// <summary>
/// While a task runs, closing is refused. If the user agrees, the task is cancelled and
/// FinishOperation closes the window later. Otherwise the preferences and the draft are saved, and
/// any error is logged rather than blocking the exit.
/// </summary>
void OnClosing(object? sender,FormClosingEventArgs e){if(operation!=null){e.Cancel=true;if(MessageBox.Show(this,"Cancel the current task and close Local TTS Studio?","Task in progress",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){closingAfterCancel=true;CancelOperation();}return;}StopPlayback();try{SavePreferences();File.WriteAllText(AppPaths.InData("draft.txt"),input.Text,System.Text.Encoding.UTF8);}catch(Exception exception){AppPaths.Log(exception);}if(tray!=null)tray.Visible=false;}
protected override void Dispose(bool disposing){if(disposing){StopPlayback();playbackTimer.Dispose();if(tray!=null){tray.Visible=false;tray.Dispose();}if(Icon!=null)Icon.Dispose(); if(shellSmall!=null)shellSmall.Dispose(); if(shellLarge!=null)shellLarge.Dispose();}base.Dispose(disposing);}
/// <summary>
/// Yields every nested control depth-first, each parent before its children.
/// </summary>
static IEnumerable<Control> Descendants(Control root){foreach(Control child in root.Controls){yield return child;foreach(Control nested in Descendants(child))yield return nested;}}
/// <summary>
/// Layout is forced and pending messages are processed so the sizes are final before measuring.
/// Each check throws an IOException naming the first offending control.
/// </summary>
internal void CaptureAndCheck(string directory,string name){PerformLayout();Application.DoEvents();Refresh();
 if(voice.SelectedItem==null||language.SelectedItem==null)throw new IOException("Voice or language selection is missing.");
 // Panels, including the layout tables, are skipped. Every other visible control must lie fully
 // inside the client area of each of its ancestors.
 foreach(Control control in Descendants(this).Where(c=>c.Visible&&c is not Panel)){Rectangle screen=control.RectangleToScreen(control.ClientRectangle);for(Control? parent=control.Parent;parent!=null;parent=parent.Parent){Rectangle bounds=parent.RectangleToScreen(parent.ClientRectangle);if(!bounds.Contains(screen))throw new IOException("Parent clips "+control.GetType().Name+" '"+(control.AccessibleName??control.Text)+"': control="+screen+", parent="+bounds);}}
 // Buttons need at least 8 px of slack around their measured text and must fit inside the form.
 foreach(StudioButton button in Descendants(this).OfType<StudioButton>()){Size needed=TextRenderer.MeasureText(button.Text,button.Font);if(button.ClientSize.Width<needed.Width+8||button.ClientSize.Height<needed.Height+8)throw new IOException("Clipped button: "+button.Text);Rectangle screen=button.RectangleToScreen(button.ClientRectangle);Rectangle form=RectangleToScreen(ClientRectangle);if(!form.Contains(screen))throw new IOException("Button outside window: "+button.Text);}
 foreach(StudioComboBox box in Descendants(this).OfType<StudioComboBox>()){Size needed=TextRenderer.MeasureText(box.Text,box.Font);if(box.SelectionBounds.Height<needed.Height+4||box.SelectionBounds.Width<needed.Width+12)throw new IOException("Text clipped inside dropdown: "+box.AccessibleName);}
 // A label fails when the height it needs at its current width exceeds its actual height.
 foreach(Label label in Descendants(this).OfType<Label>()){Size preferred=label.GetPreferredSize(new Size(label.ClientSize.Width,int.MaxValue));if(preferred.Height>label.ClientSize.Height)throw new IOException("Text clipped inside label: "+label.Text);}
 foreach(ScrollableControl control in Descendants(this).OfType<ScrollableControl>()){if(control.VerticalScroll.Visible||control.HorizontalScroll.Visible)throw new IOException("Unexpected layout scrollbar.");}
 // The screenshot is taken only after all checks pass.
 using(var capture=new Bitmap(Width,Height)){DrawToBitmap(capture,new Rectangle(Point.Empty,Size));capture.Save(Path.Combine(directory,name+".png"));}}
/// <summary>
/// The checks stop at the first failure, so acceptance.txt is written only when every check reached
/// has passed.
/// </summary>
internal async Task Acceptance(string directory){Directory.CreateDirectory(directory);var checks=new List<string>();
 ShellIdentity.Verify(Handle);checks.Add("PASS native small/large window icons and taskbar AppUserModelID/icon resource");
 foreach(bool aboutDialog in new[]{false,true}){using var guide=new InformationForm(aboutDialog);guide.Show(this);Application.DoEvents();using var capture=new Bitmap(guide.Width,guide.Height);guide.DrawToBitmap(capture,new Rectangle(Point.Empty,guide.Size));capture.Save(Path.Combine(directory,aboutDialog?"about.png":"user-guide.png"));guide.Close();}
 using(var license=new LicenseForm()){license.Show(this);Application.DoEvents();license.Close();}
 checks.Add("PASS built-in user guide, About and full license viewer");
 input.Text="Welcome to AI Craft Pad. Your words become a voice, privately on your own computer.";CaptureAndCheck(directory,"studio-default");checks.Add("PASS default layout, all visible controls within every ancestor, button labels, branding");
 // The tray is made visible just for this check, because it is created hidden in test mode.
 tray!.Visible=true;if(tray.Icon==null||tray.Icon.Handle==IntPtr.Zero||tray.ContextMenuStrip.Items.Count<4)throw new IOException("Tray icon or menu is missing.");Hide();Restore();if(!Visible||WindowState!=FormWindowState.Normal)throw new IOException("Tray restore failed.");tray.Visible=false;checks.Add("PASS tray icon registration, menu and window restore");
 Size original=Size;Size=MinimumSize;CaptureAndCheck(directory,"studio-minimum");Size=original;checks.Add("PASS minimum window layout");
 using(var dialog=new SettingsForm(preferences)){dialog.Show(this);Application.DoEvents();using var capture=new Bitmap(dialog.Width,dialog.Height);dialog.DrawToBitmap(capture,new Rectangle(Point.Empty,dialog.Size));capture.Save(Path.Combine(directory,"settings.png"));dialog.Close();}checks.Add("PASS settings dialog");
 // Without an installed model, only the checks that need no model are recorded.
 if(!engine.ModelReady){File.WriteAllLines(Path.Combine(directory,"acceptance.txt"),checks);return;}
 Select(voice,"F1");Select(language,"en");speed.Value=100;if(!await GenerateAsync())throw new IOException("UI generation failed.");SaveTo(Path.Combine(directory,"english.wav"));PlayAudio();await Task.Delay(400);if(!playbackTimer.Enabled)throw new IOException("Playback did not start.");StopPlayback();CaptureAndCheck(directory,"studio-result");checks.Add("PASS real UI generation, playback start/stop, WAV export");
 input.Text="Добро пожаловать в AI Craft Pad. Эта программа создаёт речь прямо на вашем компьютере.";Select(language,"ru");Select(voice,"M2");speed.Value=90;if(!await GenerateAsync())throw new IOException("Russian UI generation failed.");SaveTo(Path.Combine(directory,"russian.wav"));checks.Add("PASS Russian, different voice and speed");
 // The script box must still hold the English input after translation, while the metadata must
 // show an en → es pair and Spanish text.
 input.Text="Hello. How are you?";Select(language,"es");Select(voice,"F3");speed.Value=105;if(!await GenerateAsync())throw new IOException("English to Spanish generation failed.");if(input.Text!="Hello. How are you?"||spokenResult==null||spokenResult.source!="en"||spokenResult.target!="es"||!spokenResult.text.Contains("Cómo"))throw new IOException("Translation or unchanged source text check failed.");SaveTo(Path.Combine(directory,"spanish.wav"));File.WriteAllText(Path.Combine(directory,"spanish-spoken.txt"),spokenResult.text,System.Text.Encoding.UTF8);CaptureAndCheck(directory,"studio-spanish");checks.Add("PASS English input unchanged, translated Spanish speech with F3 at 1.05x, spoken-text metadata");
 // Audio from the previous run is kept, generation is cancelled part-way on long input, and the
 // result file must be byte-for-byte unchanged.
 Select(language,"ru");Select(voice,"M2");speed.Value=90;var preserved=File.ReadAllBytes(resultPath!);input.Text="Cancellation should preserve the previous result. "+new string('a',1000);var cancelled=GenerateAsync();await Task.Delay(700);CancelOperation();if(await cancelled)throw new IOException("Cancellation failed.");if(!preserved.SequenceEqual(File.ReadAllBytes(resultPath!)))throw new IOException("Cancellation replaced previous audio.");checks.Add("PASS cancellation and previous-result preservation");
 SavePreferences();var loaded=Preferences.Load();if(loaded.Voice!="M2"||loaded.Language!="ru"||loaded.Speed!=90)throw new IOException("Preferences were not saved.");checks.Add("PASS settings persistence");
 // Empty input must be rejected by GenerateAsync's validation rather than reaching the engine.
 input.Text="";if(await GenerateAsync())throw new IOException("Empty input accepted.");checks.Add("PASS empty text validation");
 File.WriteAllLines(Path.Combine(directory,"acceptance.txt"),checks);
}
}}
