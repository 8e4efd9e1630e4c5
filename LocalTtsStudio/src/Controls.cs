using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalreRen.LocalTtsStudio {
/// <summary>
/// Flat button that paints itself: a disabled button gets a fixed dark fill and muted text, a
/// primary button gets the accent fill and background-colored text. The border takes the accent
/// color only while enabled and focused. Preferred size is the measured text plus padding, with 6
/// extra pixels of width and 4 of height, never below MinimumSize.
/// </summary>
internal sealed class StudioButton:Button { public bool Primary{get;set;} public StudioButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;DoubleBuffered=true;Cursor=Cursors.Hand;} public override Size GetPreferredSize(Size proposedSize){Size measured=TextRenderer.MeasureText(Text,Font);Size minimum=MinimumSize;return new Size(Math.Max(minimum.Width,measured.Width+Padding.Horizontal+6),Math.Max(MinimumSize.Height,measured.Height+Padding.Vertical+4));} protected override void OnPaint(PaintEventArgs e){Color back=!Enabled?Color.FromArgb(32,40,53):Primary?Theme.Accent:Theme.Surface;using(SolidBrush brush=new SolidBrush(back))e.Graphics.FillRectangle(brush,ClientRectangle);using(Pen pen=new Pen(Enabled&&Focused?Theme.Accent:Theme.Border))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,!Enabled?Theme.Muted:Primary?Theme.Background:Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-4,-4),ForeColor,back);}}
/// <summary>
/// Keeps the bounds of the last item drawn. This only updates when the combo box is owner-drawn,
/// because only then is OnDrawItem raised.
/// </summary>
internal sealed class StudioComboBox:ComboBox { internal Rectangle SelectionBounds{get;private set;} protected override void OnDrawItem(DrawItemEventArgs e){SelectionBounds=e.Bounds;base.OnDrawItem(e);}}
/// <summary>
/// Save first runs Path.GetFullPath on each trimmed path, so an invalid path throws and the error
/// box appears while the dialog stays open. Only after both checks pass is DialogResult set to OK,
/// which closes the dialog; the rooted test reads the untrimmed text.
/// </summary>
internal sealed class SettingsForm:Form { public readonly TextBox Model=new TextBox(); public readonly TextBox Output=new TextBox(); public readonly CheckBox Tray=new CheckBox(); public readonly CheckBox AutoPlay=new CheckBox(); public readonly ComboBox Source=new ComboBox(); public SettingsForm(Preferences preferences){Theme.Style(this);Text="Settings · Local TTS Studio";ClientSize=new Size(650,520);MinimumSize=new Size(600,560);MaximizeBox=false;MinimizeBox=false;TableLayoutPanel root=Theme.Table(1);root.Padding=new Padding(24);Controls.Add(root);root.Controls.Add(Theme.Label("SETTINGS",false));AddFolder(root,"Model folder",Model,preferences.ModelFolder);AddFolder(root,"Default WAV save folder",Output,preferences.OutputFolder);root.Controls.Add(Theme.Label("Source text language (used before translation)",false));Source.DropDownStyle=ComboBoxStyle.DropDownList;Source.Dock=DockStyle.Top;Source.Margin=new Padding(0,0,0,12);foreach(Choice item in new[]{new Choice("auto","Detect automatically"),new Choice("en","English"),new Choice("es","Spanish"),new Choice("ru","Russian"),new Choice("fr","French"),new Choice("de","German")})Source.Items.Add(item);Source.SelectedItem=Source.Items.Cast<Choice>().FirstOrDefault(c=>c.Code==preferences.SourceLanguage)??Source.Items[0];root.Controls.Add(Source);Tray.Text="Minimize to the notification area (tray)";Tray.AutoSize=true;Tray.Checked=preferences.MinimizeToTray;Tray.Margin=new Padding(0,10,0,8);root.Controls.Add(Tray);AutoPlay.Text="Play audio after generation";AutoPlay.AutoSize=true;AutoPlay.Checked=preferences.AutoPlay;AutoPlay.Margin=new Padding(0,0,0,16);root.Controls.Add(AutoPlay);root.Controls.Add(Theme.Label("Supertonic 3 · local CPU · version 0.3.1\nSpeech: OpenRAIL-M. Translator: MIT/CC0, CC-BY 4.0. App: MIT.",true));FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true,Margin=new Padding(0,8,0,0)};StudioButton licenses=Theme.Button("Licenses",false);licenses.Click+=(s,e)=>{try{AppPaths.Open(Path.Combine(Application.StartupPath,"NOTICE.md"));}catch(Exception ex){MessageBox.Show(this,ex.Message,"Cannot open licenses");}};StudioButton save=Theme.Button("Save settings",true);save.Click+=(s,e)=>{try{Path.GetFullPath(Model.Text.Trim());Path.GetFullPath(Output.Text.Trim());if(!Path.IsPathRooted(Model.Text)||!Path.IsPathRooted(Output.Text))throw new IOException("Choose absolute folder paths.");DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Check folder paths");}};StudioButton cancel=Theme.Button("Cancel",false);cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(licenses);buttons.Controls.Add(save);buttons.Controls.Add(cancel);root.Controls.Add(buttons);AcceptButton=save;CancelButton=cancel;}
/// <summary>
/// Adds a label and a two-column row: the text box fills the remaining width, and the Browse button
/// auto-sizes. The folder dialog starts at whatever the box currently holds and writes back only
/// when the user confirms.
/// </summary>
void AddFolder(TableLayoutPanel root,string title,TextBox box,string value){root.Controls.Add(Theme.Label(title,false));TableLayoutPanel row=Theme.Table(2);row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));row.Margin=new Padding(0,0,0,16);box.Text=value;box.Dock=DockStyle.Fill;box.BackColor=Theme.Surface;box.ForeColor=Color.White;box.BorderStyle=BorderStyle.FixedSingle;box.Margin=new Padding(0,8,12,0);StudioButton browse=Theme.Button("Browse…",false);browse.Click+=(s,e)=>{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description=title,SelectedPath=box.Text,ShowNewFolderButton=true})if(dialog.ShowDialog(this)==DialogResult.OK)box.Text=dialog.SelectedPath;};row.Controls.Add(box,0,0);row.Controls.Add(browse,1,0);root.Controls.Add(row);}}
/// <summary>
/// The user's choices, kept as preferences.json in the per-user data folder. A missing or unreadable
/// file gives the defaults.
/// </summary>
internal sealed class Preferences { public string ModelFolder{get;set;}=AppPaths.InData("Model"); public string OutputFolder{get;set;}=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); public string Voice{get;set;}="F1"; public string Language{get;set;}="en"; public int Speed{get;set;}=100; public bool MinimizeToTray{get;set;}=true; public bool AutoPlay{get;set;} public string SourceLanguage{get;set;}="auto";
 public static Preferences Load(){try{return new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(AppPaths.InData("preferences.json")))??new Preferences();}catch{return new Preferences();}} public void Save()=>File.WriteAllText(AppPaths.InData("preferences.json"),new JavaScriptSerializer().Serialize(this),Encoding.UTF8);}
/// <summary>
/// The per-user data folder (kept by the uninstaller), the diagnostic log, the shell and the icon
/// that lies beside the exe.
/// </summary>
internal static class AppPaths { public static string InData(string name){string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AI Craft Pad","Local TTS Studio");Directory.CreateDirectory(folder);return Path.Combine(folder,name);}
 public static void Log(Exception ex){try{File.AppendAllText(InData("diagnostics.log"),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine);}catch{}} public static void Open(string path){using(Process.Start(new ProcessStartInfo(path){UseShellExecute=true})){}}
 public static Icon Icon(int size)=>new Icon(Path.Combine(Application.StartupPath,"LocalTTSStudio.ico"),size,size); public static Image Logo(){using(Icon icon=Icon(48))return icon.ToBitmap();}}
internal static class Theme { public static readonly Color Background=Color.FromArgb(15,20,28),Surface=Color.FromArgb(25,32,44),Accent=Color.FromArgb(94,200,255),Border=Color.FromArgb(55,68,88),Muted=Color.FromArgb(140,152,170);
 public static void Style(Form form){form.BackColor=Background;form.ForeColor=Color.White;form.Font=new Font("Segoe UI",9.5f);form.Icon=AppPaths.Icon(32);}
 public static StudioButton Button(string text,bool primary)=>new StudioButton{Text=text,Primary=primary,AutoSize=true,MinimumSize=new Size(96,38),Padding=new Padding(12,4,12,4),Margin=new Padding(0,0,10,0)};
 public static Label Label(string text,bool muted)=>new Label{Text=text,AutoSize=true,ForeColor=muted?Muted:Color.White,Margin=new Padding(0,0,0,8)};
 /// <summary>
 /// Callers style the columns of a wider table; a single column takes the whole width.
 /// </summary>
 public static TableLayoutPanel Table(int columns){var table=new TableLayoutPanel{ColumnCount=columns,RowCount=1,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=Padding.Empty};if(columns==1)table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));return table;}}
/// <summary>
/// A list entry: the code is stored, the text is shown.
/// </summary>
internal sealed class Choice { public string Code{get;} readonly string text; public Choice(string code,string text){Code=code;this.text=text;} public override string ToString()=>text;}
/// <summary>
/// The engine's "&lt;wav&gt;.json" and last-result.json: the languages and the text that was spoken.
/// </summary>
internal sealed class SpokenResult { public string source="",target="",text="";}
/// <summary>
/// The engine's answer to a plan: the source language (detected when "auto"), the translators still
/// to install and their download size.
/// </summary>
internal sealed class TranslationPlan { public string source="";public string[] missing_keys=new string[0];public long download_bytes;}
/// <summary>
/// The taskbar identity and window icons, set and read through the Windows shell.
/// </summary>
internal static class ShellIdentity { [DllImport("shell32.dll",CharSet=CharSet.Unicode)] public static extern int SetCurrentProcessExplicitAppUserModelID(string id); [DllImport("shell32.dll",CharSet=CharSet.Unicode)] static extern int GetCurrentProcessExplicitAppUserModelID(out string id); [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window,int message,IntPtr kind,IntPtr icon);
 public static void Apply(IntPtr window,Icon? small,Icon? large){if(small!=null)SendMessage(window,0x80,IntPtr.Zero,small.Handle);if(large!=null)SendMessage(window,0x80,(IntPtr)1,large.Handle);}
 public static void Verify(IntPtr window){Marshal.ThrowExceptionForHR(GetCurrentProcessExplicitAppUserModelID(out string id));if(id!="TalreRen.LocalTTSStudio")throw new IOException("The taskbar AppUserModelID is "+id+".");if(SendMessage(window,0x7F,IntPtr.Zero,IntPtr.Zero)==IntPtr.Zero||SendMessage(window,0x7F,(IntPtr)1,IntPtr.Zero)==IntPtr.Zero)throw new IOException("The window has no small or large icon.");}}
/// <summary>
/// A read-only text dialog: the user guide, or About when about is true.
/// </summary>
internal class InformationForm:Form { public InformationForm(bool about):this(about?"About Local TTS Studio":"User guide",about?"Local TTS Studio 0.3.1\r\nAI Craft Pad · Private speech, on your computer.\r\n\r\nSpeech and translation run on this computer with the Supertonic 3 model; your text never leaves it.\r\n\r\nApp: MIT licence. Speech model: OpenRAIL-M. Translator: MIT/CC0, CC-BY 4.0.\r\nHelp > Full licenses shows every licence.":"1. Install model: the one-time download of the speech model (401 MB). Verify / repair checks it later and puts back what is missing.\r\n2. Type or paste up to 50,000 characters in YOUR SCRIPT.\r\n3. Choose VOICE (F1-F5, M1-M5), SPEAK IN and SPEED (0.50x-1.50x).\r\n4. Generate speech. When the text is in another language than SPEAK IN, it is translated on this computer first; the first time, the translator is downloaded once with your consent. Settings sets the source language, or detects it.\r\n5. Play and Stop listen to the result, Save WAV keeps a copy, Spoken text shows what was spoken.\r\n6. Cancel task stops an install or a generation; your previous audio stays.\r\n\r\nSettings: model folder, WAV folder, source language, tray and auto-play. Closing to the tray keeps the app in the notification area; its menu opens the window, plays the last result or exits."){}
 protected InformationForm(string title,string text){Theme.Style(this);Text=title+" · Local TTS Studio";ClientSize=new Size(640,480);MinimumSize=new Size(480,360);Padding=new Padding(20);StudioButton close=Theme.Button("Close",true);close.Dock=DockStyle.Bottom;close.DialogResult=DialogResult.OK;CancelButton=close;Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Theme.Surface,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,Text=text});Controls.Add(close);}}
/// <summary>
/// Shows every licence file that lies beside the exe.
/// </summary>
internal sealed class LicenseForm:InformationForm { public LicenseForm():base("Full licenses",string.Join("\r\n\r\n",new[]{"LICENSE","NOTICE.md","MODEL_LICENSE.txt","PYTHON_LICENSE.txt","THIRD_PARTY_LICENSES.txt","TRANSLATION_LICENSES.txt"}.Select(name=>Path.Combine(Application.StartupPath,name)).Where(File.Exists).Select(path=>"===== "+Path.GetFileName(path)+" =====\r\n"+File.ReadAllText(path).Replace("\r\n","\n").Replace("\n","\r\n")))){}}
/// <summary>
/// Drives LocalTTSEngine.exe, which lies beside the exe, for one model folder. The engine prints
/// "PROGRESS value stage" lines as it works and its answers on the other lines; the text to speak or
/// plan goes to it as UTF-8 on standard input. The model is ready when every file that the engine's
/// manifest.txt lists is there with its size.
/// </summary>
internal sealed class LocalModelEngine { public string ModelFolder{get;} public LocalModelEngine(string modelFolder){ModelFolder=modelFolder;}
 public bool ModelReady{get{try{string manifest=Path.Combine(ModelFolder,"manifest.txt");return File.Exists(manifest)&&File.ReadAllLines(manifest).All(line=>{string[] entry=line.Split('\t');var file=new FileInfo(Path.Combine(ModelFolder,entry[0]));return file.Exists&&file.Length==long.Parse(entry[1]);});}catch{return false;}}}
 public void Install(CancellationToken token,Action<int,string?>? progress)=>Run("--install "+Quote(ModelFolder),token,progress);
 public TranslationPlan Plan(string text,string sourceLanguage,string target,CancellationToken token)=>new JavaScriptSerializer().Deserialize<TranslationPlan>(Run("--plan "+Quote(ModelFolder)+" "+sourceLanguage+" "+target,token,null,text));
 public void InstallTranslation(string source,string target,CancellationToken token,Action<int,string?>? progress)=>Run("--install-translation "+Quote(ModelFolder)+" "+source+" "+target,token,progress);
 public void Generate(string text,string voice,string language,int speed,string outputWav,CancellationToken token,Action<int,string?>? progress,string source)=>Run("--generate "+Quote(ModelFolder)+" "+Quote(outputWav)+" "+voice+" "+language+" "+speed+" "+source,token,progress,text);
 /// <summary>
 /// Returns the engine's answer lines. Cancelling kills the engine and throws
 /// OperationCanceledException; a non-zero exit throws IOException with the engine's own message.
 /// </summary>
 public string Run(string arguments,CancellationToken token,Action<int,string?>? progress,string? input=null){token.ThrowIfCancellationRequested();var answer=new StringBuilder();
  using(var process=Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"LocalTTSEngine.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8})!){var error=process.StandardError.ReadToEndAsync();
   using(token.Register(()=>{try{process.Kill();}catch(InvalidOperationException){}})){
    // A write that fails because the engine already ended leaves the reason to its exit code.
    try{byte[] bytes=new UTF8Encoding(false).GetBytes(input??"");process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);process.StandardInput.Close();}catch(IOException){}
    for(string? line;(line=process.StandardOutput.ReadLine())!=null;){string[] parts=line.Split(new[]{' '},3);if(parts[0]=="PROGRESS"&&parts.Length>1&&int.TryParse(parts[1],out int value))progress?.Invoke(value,parts.Length>2?parts[2]:null);else answer.AppendLine(line);}
    process.WaitForExit();}
   token.ThrowIfCancellationRequested();if(process.ExitCode!=0)throw new IOException(error.Result.Trim().Length>0?error.Result.Trim():"The speech engine stopped with exit code "+process.ExitCode+".");}
  return answer.ToString();}
 /// <summary>
 /// Makes one command-line argument of a value, as Windows splits a command line: a value with
 /// spaces or quotes is quoted, a quote inside is escaped, and the backslashes before one are doubled.
 /// </summary>
 public static string Quote(string value){if(value.Length>0&&value.IndexOfAny(new[]{' ','\t','"'})<0)return value;var quoted=new StringBuilder("\"");int slashes=0;foreach(char c in value){if(c=='\\'){slashes++;continue;}quoted.Append('\\',c=='"'?slashes*2+1:slashes).Append(c);slashes=0;}return quoted.Append('\\',slashes*2).Append('"').ToString();}}
}
