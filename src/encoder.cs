/*
 * Builds a WPF window from an embedded XAML resource and lets the user queue video files, pick
 * settings and encode them in order through Engine. Files come in by dialog, drag and drop or
 * Ctrl+O and go into an observable collection bound to the Files list, and each item's Status
 * shows progress. Encode reads the settings controls, checks the engine, probes every file into
 * the media list, then encodes each file. SetBusy locks the controls and creates the cancellation
 * source that the Cancel button and window closing share. Program.Main runs self tests, renders
 * PNG previews or starts the application.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.ComponentModel;
namespace CyveFen {
 public class QueueVideo : INotifyPropertyChanged {
  /// <summary>
  /// Only Status raises PropertyChanged, so Path must be set before the item is shown, as the
  /// object initializers do; Name is the file-name part of Path.
  /// </summary>
  string status="Ready to encode"; public string Path{get;set;} public string Name{get{return System.IO.Path.GetFileName(Path);}} public string Status{get{return status;} set{status=value; if(PropertyChanged!=null)PropertyChanged(this,new PropertyChangedEventArgs("Status"));}} public event PropertyChangedEventHandler PropertyChanged;
 }
 public class AppWindow {
  /// <summary>
  /// busy blocks adding and dropping files during a job, media holds one probe per queued video in
  /// queue order, and progressStamp with lastProgress throttle ProgressUpdate.
  /// </summary>
  public Window Window; Engine engine=new Engine(); ObservableCollection<QueueVideo> videos=new ObservableCollection<QueueVideo>(); List<Media> media=new List<Media>(); string destination=""; bool busy; CancellationTokenSource cancel; long progressStamp; double lastProgress=-1;
  /// <summary>
  /// C casts whatever FindName returns to the requested control type. Bind routes any exception
  /// thrown synchronously by a handler to Error, which shows it in Status and replaces a
  /// cancellation with a fixed "kept" message.
  /// </summary>
  static string Preference{get{return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"midazo","encoder","engine-path.txt");}} T C<T>(string n) where T:FrameworkElement{return (T)Window.FindName(n);} void Text(string n,string t){C<TextBlock>(n).Text=t;} static void Open(string url){Process.Start(new ProcessStartInfo(url){UseShellExecute=true});} void Bind(string n,Action a){C<Button>(n).Click+=delegate{try{a();}catch(Exception e){Error(e);}};} void Error(Exception e){Text("Status",e is OperationCanceledException?"Stopped. Original videos were kept.":e.Message);}
  public AppWindow(){using(var s=typeof(AppWindow).Assembly.GetManifestResourceStream("CyveFen.Window.xaml"))Window=(Window)XamlReader.Load(s);C<ListBox>("Files").ItemsSource=videos;
   Bind("AddFiles",delegate{var d=new Microsoft.Win32.OpenFileDialog{Title="Choose videos to encode",Filter="Video files|*.mov;*.mp4;*.m4v;*.mkv;*.avi;*.webm;*.mxf|All files|*.*",Multiselect=true};if(d.ShowDialog(Window)==true)Add(d.FileNames);});
   // Removes only the selected video; with nothing selected, the queue is unchanged but Refresh
   // still resets the status text.
   Bind("ClearFiles",delegate{var v=C<ListBox>("Files").SelectedItem as QueueVideo;if(v!=null)videos.Remove(v);Refresh();});
   Bind("Settings",ShowSettings);
   // destination changes only when the dialog returns OK, and the button label is shortened by
   // FolderLabel.
   Bind("ChooseOutput",delegate{var d=new System.Windows.Forms.FolderBrowserDialog();d.Description="Where should your encoded videos go?";d.ShowNewFolderButton=true;using(d){if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK){destination=d.SelectedPath;C<Button>("ChooseOutput").Content=FolderLabel(destination)+" ↗";Refresh();}}});
   // An empty destination makes Encode write each output into its source file's folder.
   Bind("OriginalOutput",delegate{destination="";C<Button>("ChooseOutput").Content="Beside original videos ↗";Refresh();});
   // The confirmation defaults to No, and the null check covers the time before SetBusy first
   // creates a cancellation source.
   Bind("Encode",delegate{Encode();});Bind("Cancel",delegate{if(MessageBox.Show(Window,"Stop encoding? The unfinished output will be removed. Original videos are kept.","Stop encoding",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)cancel?.Cancel();});
   Bind("Preflight",delegate{Encode(true);});Bind("Calculator",delegate{Open("https://tools.example/resources/tools/hap-bitrate-calculator/");});
   Bind("EngineDownload",delegate{Open("https://www.gyan.dev/ffmpeg/builds/");});
   Bind("ChooseEngine",delegate{ChooseEngine();});
   Bind("About",delegate{MessageBox.Show(Window,"cyvefen · Windows preview · 0.4.0\n\nHAP, HAP Q and HAP Alpha conversion with automatic media checks, output verification and JSON delivery reports.\n\nYour files stay on this computer. Encoding uses FFmpeg; its notices are included with the engine installed by setup. This preview is unsigned. Test playback on your intended media server.","About cyvefen");});
   // Any change to these controls recomputes the estimate; Rebudget does nothing until a check has
   // filled media.
   foreach(string n in new[]{"Format","Rate","Canvas","Compression","Chunks","Audio"}) C<ComboBox>(n).SelectionChanged+=delegate{Rebudget();};
   foreach(string n in new[]{"Screens","Drive","Reserve"}) C<TextBox>(n).TextChanged+=delegate{Rebudget();};
   // Ctrl+O raises AddFiles' Click, so it goes through the same Bind handler; it is ignored while
   // busy and also fires when other modifiers are held with Ctrl.
   Window.PreviewKeyDown+=delegate(object s,KeyEventArgs e){if(e.Key==Key.O&&(Keyboard.Modifiers&ModifierKeys.Control)!=0&&!busy){C<Button>("AddFiles").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));e.Handled=true;}};
   // DragOver shows no-drop while busy or for non-file data, and Drop repeats both checks. Dropped
   // folders are skipped by Add because File.Exists is false for them.
   Window.AllowDrop=true;Window.PreviewDragOver+=delegate(object s,DragEventArgs e){e.Effects=busy||!e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.None:DragDropEffects.Copy;e.Handled=true;};Window.Drop+=delegate(object s,DragEventArgs e){if(!busy&&e.Data.GetDataPresent(DataFormats.FileDrop))Add((string[])e.Data.GetData(DataFormats.FileDrop));};
   // Closing is always refused while busy, even after Yes; the user closes again once
   // SetBusy(false) has cleared busy.
   Window.Closing+=delegate(object s,CancelEventArgs e){if(busy){e.Cancel=true;if(MessageBox.Show(Window,"Stop encoding before closing? Original videos are kept.","Stop encoding",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes){cancel?.Cancel();Text("Status","Stopping. Close the window once this job has stopped.");}}};
   // Lookup order: an "engine" folder beside the executable, replaced by the handoff file's folder
   // if that file exists, then by the saved preference only when the chosen folder has no
   // ffmpeg.exe.
   string engineFolder=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"engine");
   // Read errors are ignored, keeping the folder chosen so far.
   try{string handoff=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"engine-path.txt");if(System.IO.File.Exists(handoff))engineFolder=System.IO.File.ReadAllText(handoff).Trim();}catch{}
   try{if(!System.IO.File.Exists(System.IO.Path.Combine(engineFolder,"ffmpeg.exe"))&&System.IO.File.Exists(Preference))engineFolder=System.IO.File.ReadAllText(Preference).Trim();}catch{}
   // When no ffmpeg.exe is found, EngineDiscovery searches the other usual places; engine.Folder
   // stays unset, and Encode refuses to start, unless it finds a working engine. Its result is
   // applied on the UI thread.
   Action<string> ready=delegate(string folder){engine.Folder=folder;Text("EngineStatus","Encoding engine is ready.");Text("EngineNote","Local encoding. Nothing is uploaded.");};
   // Only the presence of ffmpeg.exe is tested here; Encode runs engine.Check before any work. A
   // failed or empty discovery result leaves engine.Folder unset.
   if(System.IO.File.Exists(System.IO.Path.Combine(engineFolder,"ffmpeg.exe")))ready(engineFolder);else EngineDiscovery.Find(CancellationToken.None).ContinueWith(t=>{if(t.Exception==null&&t.Result!=null)Window.Dispatcher.BeginInvoke(new Action(delegate{ready(t.Result);}));});
   Refresh();
  }
  /// <summary>
  /// Names longer than 28 characters keep their first 25 plus an ellipsis, so a 30-character folder
  /// name shows as 26 characters.
  /// </summary>
  static string FolderLabel(string p){var n=new DirectoryInfo(p).Name;return n.Length<=28?n:n.Substring(0,25)+"…";}
  /// <summary>
  /// The queue is capped at 200 entries, duplicates are matched without regard to case, and missing
  /// files are skipped. The hint is written after Refresh so that Refresh does not overwrite it.
  /// </summary>
  void Add(IEnumerable<string> paths){int added=0;foreach(string f in paths){if(videos.Count>=200)break;if(File.Exists(f)&&!videos.Any(v=>string.Equals(v.Path,f,StringComparison.OrdinalIgnoreCase))){videos.Add(new QueueVideo{Path=f});added++;}}Refresh();if(added==0)Text("Status","Choose local video files to add to the queue.");}
  /// <summary>
  /// Encode and ClearFiles are enabled only when the queue has items and no job is running.
  /// </summary>
  void Refresh(){C<StackPanel>("EmptyState").Visibility=videos.Count==0?Visibility.Visible:Visibility.Collapsed;C<Button>("ClearFiles").IsEnabled=videos.Count>0&&!busy;C<Button>("Encode").IsEnabled=videos.Count>0&&!busy;Text("Status",videos.Count==0?"Add videos, choose a format, and start.":videos.Count+" video"+(videos.Count==1?"":"s")+" ready. Checks and verification run automatically.");}
  /// <summary>
  /// A WPF element can have only one parent, so the settings panel is detached from its host, shown
  /// in a modal dialog, and put back in finally even if the dialog throws. Merging the window's
  /// resources keeps the panel's styles resolvable.
  /// </summary>
  void ShowSettings(){var host=C<Border>("SettingsHost");var panel=C<StackPanel>("SettingsPanel");host.Child=null;var dialog=new Window{Owner=Window,Title="cyvefen · Settings",Width=560,Height=660,MinHeight=500,Background=Window.Background,FontFamily=Window.FontFamily,WindowStartupLocation=WindowStartupLocation.CenterOwner};dialog.Resources.MergedDictionaries.Add(Window.Resources);dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};try{dialog.ShowDialog();}finally{((ScrollViewer)dialog.Content).Content=null;host.Child=panel;}}
  /// <summary>
  /// Drive and Reserve parse with the invariant culture, so they need a '.' decimal point, while
  /// Screens uses the current culture. Each array must list values in the same order as its
  /// ComboBox items. Read does not validate; callers run Validate or Budget.Make.
  /// </summary>
  Settings Read(){int screens;double drive,reserve;if(!int.TryParse(C<TextBox>("Screens").Text,out screens)||!double.TryParse(C<TextBox>("Drive").Text,NumberStyles.Float,CultureInfo.InvariantCulture,out drive)||!double.TryParse(C<TextBox>("Reserve").Text,NumberStyles.Float,CultureInfo.InvariantCulture,out reserve))throw new Exception("Check the numbers in Settings → Playback estimate.");return new Settings{Format=new[]{"hap","hap_q","hap_alpha"}[C<ComboBox>("Format").SelectedIndex],Rate=new[]{"source","24","25","30","50","60","24000/1001","30000/1001","60000/1001"}[C<ComboBox>("Rate").SelectedIndex],Compressor=C<ComboBox>("Compression").SelectedIndex==0?"snappy":"none",Chunks=new[]{1,4,8,16,32,64}[C<ComboBox>("Chunks").SelectedIndex],Pad=C<ComboBox>("Canvas").SelectedIndex==1,Audio=C<ComboBox>("Audio").SelectedIndex==0,Verify=C<CheckBox>("Verify").IsChecked==true,Screens=screens,DriveMB=drive,Reserve=reserve};}
  /// <summary>
  /// peak is the largest per-file RequiredMB, which already includes screens and reserve, and gb is
  /// the total size. Transfer time is gb×8 bits at 80% of the link speed: 6 GB gives 6×10/60 = 1.0
  /// min on 1GbE and 0.1 min on 10GbE. From 100 GB up, a hardware hint replaces the time estimate.
  /// </summary>
  void Rebudget(){try{if(media.Count==0)return;Settings s=Read();var all=media.Select(m=>Budget.Make(m,s)).ToArray();double peak=all.Max(b=>b.RequiredMB),gb=all.Sum(b=>b.SizeGB);Text("BudgetTitle",peak.ToString("N1")+" MB/s sustained drive needed");Text("BudgetDetail",gb.ToString("N2")+" GB baseline before compression savings. Includes the selected audio. Assumes "+s.Screens+" independent files at the heaviest file’s rate and "+s.Reserve+"% drive reserve. This is a planning estimate, not a hardware benchmark.");Text("Transfer",(gb>=100?"For large shared transfers, consider 10GbE interfaces, a suitable switch, cabling and fast storage.":"Estimated transfer: "+(gb*10/60).ToString("N1")+" min on 1GbE or "+(gb/60).ToString("N1")+" min on 10GbE at 80% efficiency."));}catch(Exception e){Text("BudgetDetail",e.Message);}}
  /// <summary>
  /// Going busy disposes the previous cancellation source and creates a new one, so each job has
  /// its own token; going idle keeps the source.
  /// </summary>
  void SetBusy(bool value){busy=value;if(value){cancel?.Dispose();cancel=new CancellationTokenSource();}foreach(string n in new[]{"AddFiles","ClearFiles","ChooseOutput","Preflight","Encode","Settings","Format"})C<FrameworkElement>(n).IsEnabled=!value;C<Button>("Cancel").IsEnabled=value;C<Button>("Cancel").Visibility=value?Visibility.Visible:Visibility.Collapsed;}
  /// <summary>
  /// The chosen folder is checked on a separate Engine, so the current engine changes only after
  /// Check succeeds. It is then saved to Preference, which the constructor reads on a later start
  /// when the default folder lacks ffmpeg.exe.
  /// </summary>
  async void ChooseEngine(){var d=new Microsoft.Win32.OpenFileDialog{Title="Choose ffmpeg.exe",Filter="FFmpeg engine|ffmpeg.exe"};if(d.ShowDialog(Window)!=true)return;try{var chosen=new Engine{Folder=System.IO.Path.GetDirectoryName(d.FileName)};await chosen.Check(CancellationToken.None);engine.Folder=chosen.Folder;Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Preference));File.WriteAllText(Preference,engine.Folder);Text("EngineStatus","Encoding engine is ready.");}catch(Exception e){Text("EngineStatus",e.Message);}}
  /// <summary>
  /// An update is skipped when it is under 100, not lower than the last value, and less than
  /// Frequency/10 ticks (0.1 s) after the last one, so 100 and drops always pass. The bar is set
  /// through the Dispatcher.
  /// </summary>
  void ProgressUpdate(double value){long now=Stopwatch.GetTimestamp();if(value<100&&value>=lastProgress&&now-progressStamp<Stopwatch.Frequency/10)return;lastProgress=value;progressStamp=now;Window.Dispatcher.BeginInvoke(new Action(delegate{C<ProgressBar>("Progress").Value=value;}));}
  /// <summary>
  /// The media list is filled in the same order as the videos, so media[completed] is the probe of
  /// the current item. This holds only because adding, removing and dropping files are blocked
  /// while busy. Budget.Make is run on each probe so that bad sizes or rates fail before any
  /// encoding starts. With checkOnly, as for Preflight, it stops after these checks.
  /// </summary>
  async void Encode(bool checkOnly=false){QueueVideo current=null;try{if(videos.Count==0)return;if(String.IsNullOrEmpty(engine.Folder))throw new Exception("Run midazo setup to install the encoding engine, or choose an existing engine in Settings.");SetBusy(true);Settings s=Read();s.Validate();await engine.Check(cancel.Token);media.Clear();foreach(QueueVideo item in videos){current=item;item.Status="Checking video…";Media m=await engine.Probe(item.Path,cancel.Token);Budget.Make(m,s);media.Add(m);item.Status=m.Width+" × "+m.Height+" · "+m.Fps.ToString("0.###")+" fps · ready";}Rebudget();if(checkOnly){Text("Status","Checks passed. "+videos.Count+" video"+(videos.Count==1?"":"s")+" ready to encode.");return;}if(s.Format!="hap_alpha"&&media.Any(m=>m.HasAlpha)&&MessageBox.Show(Window,"One or more videos contain transparency. This format removes it. Continue, or choose HAP Alpha to keep transparency?","Transparency detected",MessageBoxButton.OKCancel)!=MessageBoxResult.OK){Text("Status","Choose HAP Alpha to keep transparency, then start again.");return;}int completed=0;foreach(QueueVideo item in videos){current=item;item.Status="Encoding and verifying…";Text("Status","Encoding "+(completed+1)+" of "+videos.Count+" · "+item.Name);lastProgress=-1;progressStamp=0;C<ProgressBar>("Progress").Value=0;string folder=String.IsNullOrWhiteSpace(destination)?System.IO.Path.GetDirectoryName(item.Path):destination;string output=await engine.Encode(item.Path,folder,s,cancel.Token,ProgressUpdate,media[completed],delegate(string phase){Window.Dispatcher.BeginInvoke(new Action(delegate{Text("Status",phase+" · "+item.Name);}));});item.Status="Complete · "+System.IO.Path.GetFileName(output);completed++;}Text("Status","Done. "+completed+" video"+(completed==1?"":"s")+" encoded, with delivery reports beside the output files.");}catch(Exception e){if(current!=null)current.Status=e is OperationCanceledException?"Stopped — original kept":"Needs attention";Error(e);}finally{SetBusy(false);C<Button>("Encode").IsEnabled=videos.Count>0;}}
  /// <summary>
  /// Renders the settings panel, detached from its host as in ShowSettings, to a 560×690 PNG at 96
  /// dpi. It then puts the panel back, and Read().Validate() runs before and after rendering.
  /// </summary>
  public void PreviewSettings(string path){var host=C<Border>("SettingsHost");var panel=C<StackPanel>("SettingsPanel");host.Child=null;var view=new ScrollViewer{Content=panel,Background=Window.Background,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};view.Resources.MergedDictionaries.Add(Window.Resources);Read().Validate();view.Measure(new Size(560,690));view.Arrange(new Rect(0,0,560,690));view.UpdateLayout();var bitmap=new RenderTargetBitmap(560,690,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(view);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);view.Content=null;host.Child=panel;Read().Validate();}
  /// <summary>
  /// Unless empty, two sample entries are added directly, skipping Add's file checks. A 700×640
  /// layout rendered at 192 dpi gives a 1400×1280 bitmap.
  /// </summary>
  public void Preview(string path,bool empty=false){if(!empty){videos.Add(new QueueVideo{Path="Opening sequence.mov",Status="3840 × 2160 · 60 fps · ready"});videos.Add(new QueueVideo{Path="Finale.mov",Status="1920 × 1080 · 30 fps · ready"});Refresh();}var view=(FrameworkElement)Window.Content;((Panel)view).Background=Window.Background;view.Measure(new Size(700,640));view.Arrange(new Rect(0,0,700,640));view.UpdateLayout();var bitmap=new RenderTargetBitmap(1400,1280,192,192,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(view);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);}
 }
 public class Program {
  /// <summary>
  /// WPF needs an STA thread. The self test runs before any window exists, the render modes return
  /// without starting the message loop, and with any arguments a failure is written to
  /// test-error.txt beside the executable instead of a message box.
  /// </summary>
  [STAThread]
  public static int Main(string[] args){try{if(args.Length>0&&args[0]=="--self-test")return Tests.Run(args.Skip(1).ToArray()).GetAwaiter().GetResult();var app=new Application();var window=new AppWindow();if(args.Length==2&&args[0]=="--render-settings"){window.PreviewSettings(args[1]);return 0;}if(args.Length==2&&(args[0]=="--render-preview"||args[0]=="--render-empty")){window.Preview(args[1],args[0]=="--render-empty");return 0;}app.Run(window.Window);return 0;}catch(Exception e){if(args.Length>0){File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-error.txt"),e.ToString());return 1;}System.Windows.MessageBox.Show(e.Message,"cyvefen");return 1;}}
 }
}
