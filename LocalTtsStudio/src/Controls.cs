/*
 * Builds the studio's dark Windows Forms pieces: a flat, self-painted button, a combo box that
 * records where it last drew an item, a settings dialog, and read-only text dialogs for the guide,
 * About and licences. Theme holds the shared colours and small factory methods. Each form here
 * calls Theme.Style first and builds its layout from Theme.Table, Theme.Label and Theme.Button.
 * SettingsForm fills its controls from a Preferences object but only exposes them; the caller
 * reads Model, Output, Source, Tray and AutoPlay after an OK result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalreRen.LocalTtsStudio {
/// <summary>
/// Preferred size is the measured text plus padding and a small margin, but never below
/// MinimumSize. For example, with Theme.Button's 96x38 minimum and 12+12 horizontal padding, a 50
/// px label gives 50+24+6=80, so the width stays 96. Painting picks a dim fill when disabled,
/// Accent when primary, or Surface otherwise. The border turns Accent only when the button is
/// enabled and focused. The inset focus rectangle appears only when focus cues are shown.
/// </summary>
internal sealed class StudioButton:Button { public bool Primary{get;set;} public StudioButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;DoubleBuffered=true;Cursor=Cursors.Hand;} public override Size GetPreferredSize(Size proposedSize){Size measured=TextRenderer.MeasureText(Text,Font);return new Size(Math.Max(MinimumSize.Width,measured.Width+Padding.Horizontal+6),Math.Max(MinimumSize.Height,measured.Height+Padding.Vertical+4));} protected override void OnPaint(PaintEventArgs e){Color back=!Enabled?Color.FromArgb(32,40,53):Primary?Theme.Accent:Theme.Surface;using(SolidBrush brush=new SolidBrush(back))e.Graphics.FillRectangle(brush,ClientRectangle);using(Pen pen=new Pen(Enabled&&Focused?Theme.Accent:Theme.Border))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,!Enabled?Theme.Muted:Primary?Theme.Background:Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-4,-4),ForeColor,back);}}
/// <summary>
/// SelectionBounds is overwritten on each OnDrawItem call, so it holds the bounds of the most
/// recently drawn item. It changes only when item drawing events are raised, which requires an
/// owner-draw mode.
/// </summary>
internal sealed class StudioComboBox:ComboBox { internal Rectangle SelectionBounds{get;private set;} protected override void OnDrawItem(DrawItemEventArgs e){SelectionBounds=e.Bounds;base.OnDrawItem(e);}}
/// <summary>
/// Source stores language codes and shows names through Choice.ToString. An unknown or null
/// preference code falls back to the first item, "auto". Save first calls Path.GetFullPath on both
/// trimmed paths, which throws on empty or malformed text, and then rejects relative paths.
/// DialogResult is set only when both checks pass, so any failure leaves the dialog open with a
/// message box. Enter triggers Save through AcceptButton, and Esc triggers Cancel through
/// CancelButton. Cancel closes the form through its own DialogResult.
/// </summary>
internal sealed class SettingsForm:Form { public readonly TextBox Model=new TextBox(); public readonly TextBox Output=new TextBox(); public readonly CheckBox Tray=new CheckBox(); public readonly CheckBox AutoPlay=new CheckBox(); public readonly ComboBox Source=new ComboBox(); public SettingsForm(Preferences preferences){Theme.Style(this);Text="Settings · Local TTS Studio";ClientSize=new Size(650,520);MinimumSize=new Size(600,560);MaximizeBox=false;MinimizeBox=false;TableLayoutPanel root=Theme.Table(1);root.Padding=new Padding(24);Controls.Add(root);root.Controls.Add(Theme.Label("SETTINGS",false));AddFolder(root,"Model folder",Model,preferences.ModelFolder);AddFolder(root,"Default WAV save folder",Output,preferences.OutputFolder);root.Controls.Add(Theme.Label("Source text language (used before translation)",false));Source.DropDownStyle=ComboBoxStyle.DropDownList;Source.Dock=DockStyle.Top;Source.Margin=new Padding(0,0,0,12);foreach(Choice item in new[]{new Choice("auto","Detect automatically"),new Choice("en","English"),new Choice("es","Spanish"),new Choice("ru","Russian"),new Choice("fr","French"),new Choice("de","German")})Source.Items.Add(item);Source.SelectedItem=Source.Items.Cast<Choice>().FirstOrDefault(c=>c.Code==preferences.SourceLanguage)??Source.Items[0];root.Controls.Add(Source);Tray.Text="Minimize to the notification area (tray)";Tray.AutoSize=true;Tray.Checked=preferences.MinimizeToTray;Tray.Margin=new Padding(0,10,0,8);root.Controls.Add(Tray);AutoPlay.Text="Play audio after generation";AutoPlay.AutoSize=true;AutoPlay.Checked=preferences.AutoPlay;AutoPlay.Margin=new Padding(0,0,0,16);root.Controls.Add(AutoPlay);root.Controls.Add(Theme.Label("Supertonic 3 · local CPU · version 0.3.1\nSpeech: OpenRAIL-M. Translator: MIT/CC0, CC-BY 4.0. App: MIT.",true));FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true,Margin=new Padding(0,8,0,0)};StudioButton licenses=Theme.Button("Licenses",false);licenses.Click+=(s,e)=>{try{AppPaths.Open(Path.Combine(Application.StartupPath,"NOTICE.md"));}catch(Exception ex){MessageBox.Show(this,ex.Message,"Cannot open licenses");}};StudioButton save=Theme.Button("Save settings",true);save.Click+=(s,e)=>{try{Path.GetFullPath(Model.Text.Trim());Path.GetFullPath(Output.Text.Trim());if(!Path.IsPathRooted(Model.Text)||!Path.IsPathRooted(Output.Text))throw new IOException("Choose absolute folder paths.");DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(this,ex.Message,"Check folder paths");}};StudioButton cancel=Theme.Button("Cancel",false);cancel.DialogResult=DialogResult.Cancel;buttons.Controls.Add(licenses);buttons.Controls.Add(save);buttons.Controls.Add(cancel);root.Controls.Add(buttons);AcceptButton=save;CancelButton=cancel;}
/// <summary>
/// Adds a title label and a two-column row. The text box takes the 100% column and Browse takes an
/// auto-sized column. The folder dialog opens at the box's current text, and only an OK result
/// replaces that text.
/// </summary>
void AddFolder(TableLayoutPanel root,string title,TextBox box,string value){root.Controls.Add(Theme.Label(title,false));TableLayoutPanel row=Theme.Table(2);row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));row.Margin=new Padding(0,0,0,16);box.Text=value;box.Dock=DockStyle.Fill;box.BackColor=Theme.Surface;box.ForeColor=Color.White;box.BorderStyle=BorderStyle.FixedSingle;box.Margin=new Padding(0,8,12,0);StudioButton browse=Theme.Button("Browse…",false);browse.Click+=(s,e)=>{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description=title,SelectedPath=box.Text,ShowNewFolderButton=true})if(dialog.ShowDialog(this)==DialogResult.OK)box.Text=dialog.SelectedPath;};row.Controls.Add(box,0,0);row.Controls.Add(browse,1,0);root.Controls.Add(row);}}
/// <summary>
/// These shared colours are read by StudioButton's painting and by every styled form, so changing
/// one recolours all of them.
/// </summary>
internal static class Theme { public static readonly Color Background=Color.FromArgb(15,20,28),Surface=Color.FromArgb(25,32,44),Accent=Color.FromArgb(94,200,255),Border=Color.FromArgb(55,68,88),Muted=Color.FromArgb(140,152,170);
 /// <summary>
 /// Sets the form's colours, font and icon. It runs before each form adds its controls, so new
 /// controls inherit the font and colours.
 /// </summary>
 public static void Style(Form form){form.BackColor=Background;form.ForeColor=Color.White;form.Font=new Font("Segoe UI",9.5f);form.Icon=AppPaths.Icon(32);}
 /// <summary>
 /// Because AutoSize is on, GetPreferredSize decides the size. MinimumSize makes 96x38 the smallest
 /// button, and wider text grows it.
 /// </summary>
 public static StudioButton Button(string text,bool primary)=>new StudioButton{Text=text,Primary=primary,AutoSize=true,MinimumSize=new Size(96,38),Padding=new Padding(12,4,12,4),Margin=new Padding(0,0,10,0)};
 /// <summary>
 /// A muted label uses the grey Muted colour; other labels are white. Each label has an 8 px bottom
 /// margin to space the stacked rows.
 /// </summary>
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
/// A read-only text dialog: the user guide, or About when about is true.
/// </summary>
internal class InformationForm:Form { public InformationForm(bool about):this(about?"About Local TTS Studio":"User guide",about?"Local TTS Studio 0.3.1\r\nAI Craft Pad · Private speech, on your computer.\r\n\r\nSpeech and translation run on this computer with the Supertonic 3 model; your text never leaves it.\r\n\r\nApp: MIT licence. Speech model: OpenRAIL-M. Translator: MIT/CC0, CC-BY 4.0.\r\nHelp > Full licenses shows every licence.":"1. Install model: the one-time download of the speech model (401 MB). Verify / repair checks it later and puts back what is missing.\r\n2. Type or paste up to 50,000 characters in YOUR SCRIPT.\r\n3. Choose VOICE (F1-F5, M1-M5), SPEAK IN and SPEED (0.50x-1.50x).\r\n4. Generate speech. When the text is in another language than SPEAK IN, it is translated on this computer first; the first time, the translator is downloaded once with your consent. Settings sets the source language, or detects it.\r\n5. Play and Stop listen to the result, Save WAV keeps a copy, Spoken text shows what was spoken.\r\n6. Cancel task stops an install or a generation; your previous audio stays.\r\n\r\nSettings: model folder, WAV folder, source language, tray and auto-play. Closing to the tray keeps the app in the notification area; its menu opens the window, plays the last result or exits."){}
 /// <summary>
 /// The close button is added after the Fill text box. WinForms lays out docked controls from the
 /// last added to the first, so the button claims the bottom strip first and the text box fills the
 /// rest. Setting CancelButton lets Esc close the dialog with an OK result.
 /// </summary>
 protected InformationForm(string title,string text){Theme.Style(this);Text=title+" · Local TTS Studio";ClientSize=new Size(640,480);MinimumSize=new Size(480,360);Padding=new Padding(20);StudioButton close=Theme.Button("Close",true);close.Dock=DockStyle.Bottom;close.DialogResult=DialogResult.OK;CancelButton=close;Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=Theme.Surface,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,Text=text});Controls.Add(close);}}
/// <summary>
/// Shows every licence file that lies beside the exe.
/// </summary>
internal sealed class LicenseForm:InformationForm { public LicenseForm():base("Full licenses",string.Join("\r\n\r\n",new[]{"LICENSE","NOTICE.md","MODEL_LICENSE.txt","PYTHON_LICENSE.txt","THIRD_PARTY_LICENSES.txt","TRANSLATION_LICENSES.txt"}.Select(name=>Path.Combine(Application.StartupPath,name)).Where(File.Exists).Select(path=>"===== "+Path.GetFileName(path)+" =====\r\n"+File.ReadAllText(path).Replace("\r\n","\n").Replace("\n","\r\n")))){}}
}
