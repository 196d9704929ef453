/*
 * Runs the main OCR window: it builds a toolbar, a page list, an image preview and a text editor,
 * and wires them to one observable page collection. Selecting a page pushes its image, text and
 * word statistics into the preview and editor through PageChanged, and edits flow back to the
 * selected page through EditorChanged, which the suppressEditor flag mutes whenever code sets the
 * editor text itself. Recognition walks each distinct input file in turn on a worker task and
 * splices the engine's result pages into the list where that file's pages were. Each window owns a
 * fresh temporary session folder, held open by a lock file, where scans, pastes, rotations and
 * engine output are written; the folder is deleted on close, and unlocked session folders left by
 * other runs are removed at startup. Document-wide search and replace with a snapshot undo stack,
 * a per-user word list that exempts words from suspect review, and live switching of the interface
 * language complete the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace WelsaTec.OCR {
/// <summary>
/// Every control is created in code and kept in a field, so event handlers and the language refresh
/// can reach them directly without a name lookup.
/// </summary>
internal sealed class OcrWindow:Window {
/// <summary>
/// Shared palette used across the window: Navy for the header band, Ink for body text, Muted for
/// secondary labels, Outline for card and editor borders, and TealPale for the fill of primary
/// buttons.
/// </summary>
static readonly Brush Navy=new SolidColorBrush(Color.FromRgb(15,36,64));
static readonly Brush Ink=new SolidColorBrush(Color.FromRgb(27,45,73));
static readonly Brush Muted=new SolidColorBrush(Color.FromRgb(91,107,130));
static readonly Brush Outline=new SolidColorBrush(Color.FromRgb(218,226,236));
static readonly Brush TealPale=new SolidColorBrush(Color.FromRgb(218,247,242));
/// <summary>
/// The settings object is written back with Save after almost every option change, so the toolbar
/// state persists between runs.
/// </summary>
AppSettings settings; OcrEngineBroker engine=new OcrEngineBroker();
/// <summary>
/// Bound to pageList as its ItemsSource; the order of this collection is the document order, and
/// Renumber rewrites each page's Number from it after every insert, move or removal.
/// </summary>
ObservableCollection<OcrPage> pages=new ObservableCollection<OcrPage>();
ListBox pageList=new ListBox(); OcrPreview preview=new OcrPreview();
TextBox editor=new TextBox{MinHeight=260}; TextBox findBox=new TextBox();
TextBox replaceBox=new TextBox(); ComboBox searchScope=new ComboBox();
CheckBox matchCase=new CheckBox(); CheckBox wholeWord=new CheckBox();
TextBlock searchCount=new TextBlock();
/// <summary>
/// Each entry maps every page touched by one ReplaceDocument call to its text before that call;
/// UndoDocument pops the newest entry, so repeated undos step back through earlier replacements.
/// </summary>
Stack<Dictionary<OcrPage,string>> documentUndo=new Stack<Dictionary<OcrPage,string>>();
/// <summary>
/// Per-user word list in local application data; it is read once in the constructor and rewritten
/// in full by SaveUserDictionary after each addition or import.
/// </summary>
static string DictionaryPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelsaTec","OCR","user-dictionary.txt");}}
ComboBox uiLanguage=new ComboBox(); ComboBox ocrLanguage=new ComboBox();
ComboBox exportFormat=new ComboBox(); TextBox pageRange=new TextBox();
TextBlock status=new TextBlock(); TextBlock pageMeta=new TextBlock();
CheckBox showBoxes=new CheckBox(); CheckBox autoEnhance=new CheckBox();
CheckBox deskew=new CheckBox(); CheckBox cropWhite=new CheckBox();
CheckBox grayscale=new CheckBox(); CheckBox blackWhite=new CheckBox();
CheckBox denoise=new CheckBox(); CheckBox perspective=new CheckBox();
ComboBox targetDpi=new ComboBox(); ComboBox outputQuality=new ComboBox();
Button recognizeButton=null; Button cancelButton=null;
/// <summary>
/// Both side columns are resized by the SizeChanged handler: 270 and 430 wide normally, 220 and 340
/// once the window is narrower than 1120.
/// </summary>
ColumnDefinition leftColumn=new ColumnDefinition{Width=new GridLength(270)};
ColumnDefinition rightColumn=new ColumnDefinition{Width=new GridLength(430)};
/// <summary>
/// Starts at -1 so the first ReviewSuspect call lands on index 0; it is not reset when the page
/// changes, and the modulo in ReviewSuspect keeps it within the current page's suspect count.
/// </summary>
int suspectIndex=-1;
/// <summary>
/// The token source is replaced at the start of every recognition run. suppressEditor is set to
/// true around each programmatic change of the editor text so EditorChanged does not mark the page
/// as edited.
/// </summary>
CancellationTokenSource cancellation; bool suppressEditor;
string cacheFolder; FileStream sessionLock;
/// <summary>
/// Compared ignoring case under the current culture, so "Invoice" and "invoice" count as one entry
/// for lookups, additions and the import count.
/// </summary>
HashSet<string> userDictionary=new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
/// <summary>
/// The order of steps matters: abandoned sessions are swept before this window's folder exists, so
/// the sweep cannot touch it, and the lock is opened right after the folder is created so later
/// instances skip it.
/// </summary>
public OcrWindow(AppSettings value){
// Each window gets a unique session folder named "session-" plus a 32-digit GUID, under a shared
// parent folder in the temp directory.
settings=value; cacheFolder=Path.Combine(Path.GetTempPath(),"WelsaTec","OCR","session-"+Guid.NewGuid().ToString("N"));
CleanupLegacyCache();
CleanupAbandonedSessions(Path.GetDirectoryName(cacheFolder));
Directory.CreateDirectory(cacheFolder);
// Held for the window's whole life with FileShare.None, so CleanupAbandonedSessions in another
// instance fails to open this lock and leaves the folder alone.
sessionLock=new FileStream(Path.Combine(cacheFolder,".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
LoadUserDictionary();
Title=L.T("app");
// Sizing example: with a 1366 by 728 work area, the minimum size stays at 820 by 620 and the start
// size becomes min(1460, 1334) = 1334 by min(900, 696) = 696. The maximum size is capped at the
// work area.
Rect work=SystemParameters.WorkArea;
MinWidth=Math.Min(820,work.Width);
MinHeight=Math.Min(620,work.Height);
Width=Math.Min(1460,Math.Max(MinWidth,work.Width-32));
Height=Math.Min(900,Math.Max(MinHeight,work.Height-32));
MaxWidth=work.Width;
MaxHeight=work.Height;
WindowStartupLocation=WindowStartupLocation.CenterScreen;
Background=new SolidColorBrush(Color.FromRgb(246,248,251));
FontFamily=new FontFamily("Segoe UI");
FontSize=16;
AllowDrop=true;
// If the icon file is missing or unreadable, the exception is swallowed and the window keeps its
// default icon.
try{Icon=BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","app.ico")));}catch{}
// Root rows: header, toolbar, workspace (which takes the remaining height), and a 42-pixel status
// bar.
var root=new Grid();
root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
root.RowDefinitions.Add(new RowDefinition());
root.RowDefinitions.Add(new RowDefinition{Height=new GridLength(42)});
// Guarantee access to every control when a display scale or a small monitor
// exceeds the work area.
if(work.Width<820 || work.Height<620){
// Pinning the root grid at 820 by 620 makes the wrapping ScrollViewer scroll instead of squeezing
// the panes below their usable size.
root.MinWidth=820; root.MinHeight=620;
Content=new ScrollViewer{Content=root,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,PanningMode=PanningMode.Both};
}else Content=root;
BuildHeader(root);
var toolbarPanel=new StackPanel{Margin=new Thickness(18,10,18,4),Orientation=Orientation.Horizontal};
// The toolbar is a single horizontal row; vertical scrolling is disabled, so extra buttons
// overflow sideways into a horizontal scrollbar. The host is focusable so keyboard users can
// scroll it.
var toolbarHost=new ScrollViewer{Content=toolbarPanel,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,Focusable=true};
AutomationProperties.SetName(toolbarHost,L.T("options"));
Grid.SetRow(toolbarHost,1);
root.Children.Add(toolbarHost);
var toolbar=toolbarPanel;
toolbar.Children.Add(Button("add","folder_add",AddClicked));
toolbar.Children.Add(Button("paste","image_add",PasteClicked));
toolbar.Children.Add(Button("scan","screenshot",ScanClicked));
toolbar.Children.Add(Button("open_project","folder_add",OpenProject));
toolbar.Children.Add(Button("save_project","save",SaveProject));
toolbar.Children.Add(Button("edit_layout","line_horizontal_1",EditLayout));
// Both buttons are kept in fields because RecognizeClicked disables Recognize and enables Cancel
// for the length of a run, and its finally block swaps them back.
recognizeButton=Button("recognize","play",RecognizeClicked,true);
toolbar.Children.Add(recognizeButton);
cancelButton=Button("cancel","dismiss",CancelClicked);
cancelButton.IsEnabled=false;
toolbar.Children.Add(cancelButton);
toolbar.Children.Add(Button("clear","delete",ClearClicked));
toolbar.Children.Add(LabeledCombo("ocr_language",ocrLanguage,230));
// SafeLanguages returns an empty list when the engine cannot list languages, so the combo may be
// empty and RecognizeClicked then shows the install hint.
foreach(var item in SafeLanguages())ocrLanguage.Items.Add(item);
// Select the persisted language if it is still installed; otherwise the first
// language is selected.
if(ocrLanguage.Items.Count>0){
// The saved setting is matched against each language's tag; if no tag matches, the first installed
// language is selected instead.
var saved=ocrLanguage.Items.Cast<OcrLanguage>().FirstOrDefault(x=>x.tag==settings.OcrLanguage) ?? ocrLanguage.Items[0] as OcrLanguage;
ocrLanguage.SelectedItem=saved;
}
// A blank saved range becomes "all"; the tooltip shows the accepted syntax, such as open-ended
// "8-".
pageRange.Text=String.IsNullOrWhiteSpace(settings.PageRange)?"all":settings.PageRange;
pageRange.ToolTip="1-3,5,8-";
toolbar.Children.Add(LabeledText("page_range",pageRange,105));
ConfigureOption(autoEnhance,"auto_enhance",settings.AutoEnhance,toolbar);
ConfigureOption(deskew,"deskew",settings.Deskew,toolbar);
ConfigureOption(perspective,"perspective",settings.Perspective,toolbar);
ConfigureOption(cropWhite,"crop_white",settings.CropWhite,toolbar);
ConfigureOption(grayscale,"grayscale",settings.Grayscale,toolbar);
ConfigureOption(blackWhite,"black_white",settings.BlackWhite,toolbar);
ConfigureOption(denoise,"denoise",settings.Denoise,toolbar);
// The DPI combo mixes the string "Original" with integers. CurrentOptions turns any non-integer
// selection into 0, and a saved value of 0 or below selects "Original" again.
foreach(object item in new object[]{"Original",150,300,600}) targetDpi.Items.Add(item);
targetDpi.SelectedItem=settings.TargetDpi<=0?(object)"Original":settings.TargetDpi;
foreach(int quality in new[]{60,75,90,100}) outputQuality.Items.Add(quality);
// If the saved quality is not one of 60, 75, 90 or 100, nothing is selected, and CurrentOptions
// then falls back to 90.
outputQuality.SelectedItem=settings.JpegQuality;
toolbar.Children.Add(LabeledCombo("target_dpi",targetDpi,105));
toolbar.Children.Add(LabeledCombo("quality",outputQuality,95));
toolbar.Children.Add(Button("preview_cleanup","window",PreviewCleanup));
toolbar.Children.Add(Button("reset_cleanup","arrow_undo",ResetCleanup));
exportFormat.ItemsSource=ExportWriter.Formats;exportFormat.SelectedIndex=0;
toolbar.Children.Add(LabeledCombo("format",exportFormat,150));
toolbar.Children.Add(Button("export","save",ExportClicked,true));
BuildWorkspace(root);
status.Foreground=Muted;status.VerticalAlignment=VerticalAlignment.Center;
status.Margin=new Thickness(22,0,12,0);status.Text=L.T("ready");
Grid.SetRow(status,3);root.Children.Add(status);
pageList.ItemsSource=pages;
pageList.SelectionChanged+=PageChanged;
editor.TextChanged+=EditorChanged;
editor.SelectionChanged+=EditorSelectionChanged;
preview.WordSelected+=PreviewWordSelected;
findBox.TextChanged+=delegate{UpdateSearchCount();};
showBoxes.IsChecked=settings.ShowWordBoxes;showBoxes.Checked+=BoxesChanged;showBoxes.Unchecked+=BoxesChanged;
// Each change of the OCR language is saved at once, so the next start preselects it through the
// lookup above.
ocrLanguage.SelectionChanged+=delegate{var current=ocrLanguage.SelectedItem as OcrLanguage;if(current!=null){settings.OcrLanguage=current.tag;settings.Save();}};
// Only file drops show the copy cursor; any other drag payload is refused before Dropped runs.
Drop+=Dropped;DragOver+=delegate(object s,DragEventArgs e){e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;};
KeyDown+=WindowKeys;
SizeChanged+=delegate {
// Example: a window 1100 wide is compact, so the side columns shrink to 220 and 340, leaving more
// room for the centre preview, whose minimum width is 180.
bool compact=ActualWidth<1120;
leftColumn.Width=new GridLength(compact?220:270);
rightColumn.Width=new GridLength(compact?340:430);
// Deferred through the dispatcher so the scroll buttons in any newly applied templates exist by
// the time they are named.
Dispatcher.BeginInvoke(new Action(()=>NameScrollButtons(this)));
};
// Runs after every layout pass and walks the whole visual tree; NameScrollButtons only sets a name
// on a repeat button that has none yet.
LayoutUpdated+=delegate { NameScrollButtons(this); };
// Clamping and translation wait for Loaded because ClampToWorkArea reads ActualWidth and
// ActualHeight, and ApplyLanguage walks the finished logical tree.
Loaded+=delegate {ClampToWorkArea();ApplyLanguage();if(SystemParameters.HighContrast)ApplyHighContrast(this);Dispatcher.BeginInvoke(new Action(()=>NameScrollButtons(this)));};
Closed+=delegate{if(cancellation!=null)cancellation.Cancel();settings.Save();
try{
if(sessionLock!=null){sessionLock.Dispose();sessionLock=null;}
Directory.Delete(cacheFolder,true);
}catch{}};
}
/// <summary>
/// The first element of args is skipped; every later element is passed to AddFiles, which silently
/// drops paths that are missing, already loaded or of an unsupported type.
/// </summary>
internal void OpenInitial(string[] args){ if(args!=null && args.Length>1) AddFiles(args.Skip(1));}
void BuildHeader(Grid root){
var header=new Grid{Background=Navy,Margin=new Thickness(0)};
header.ColumnDefinitions.Add(new ColumnDefinition());
header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
Grid.SetRow(header,0);root.Children.Add(header);
var brand=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(20,12,12,10)};
var icon=new Image{Width=56,Height=56,Margin=new Thickness(0,0,14,0)};
try{icon.Source=BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","app.ico")));}catch{}
brand.Children.Add(icon);
var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center,MaxWidth=480};
titles.Children.Add(T("app",25,FontWeights.Bold,Brushes.White));
titles.Children.Add(T("tagline",15,FontWeights.SemiBold,new SolidColorBrush(Color.FromRgb(191,229,226))));
titles.Children.Add(T("privacy",13,FontWeights.Normal,new SolidColorBrush(Color.FromRgb(183,198,216))));
brand.Children.Add(titles);
header.Children.Add(brand);
var right=new StackPanel{Margin=new Thickness(8,14,18,12),VerticalAlignment=VerticalAlignment.Center};
right.Children.Add(T("language",13,FontWeights.SemiBold,new SolidColorBrush(Color.FromRgb(191,205,221))));
// Combo items follow L.Codes by position, and UiLanguageChanged maps the selected index back into
// L.Codes, so L.Names and L.Codes must stay in the same order.
for(int i=0;i<L.Codes.Length;i++)uiLanguage.Items.Add(L.Names[i]);
// An unknown current language gives IndexOf -1, which is clamped to the first entry.
uiLanguage.SelectedIndex=Math.Max(0,Array.IndexOf(L.Codes,L.Language));
uiLanguage.MinWidth=160;
uiLanguage.Height=37;
uiLanguage.FontSize=15;
AutomationProperties.SetName(uiLanguage,L.T("language"));
uiLanguage.SelectionChanged+=UiLanguageChanged;
right.Children.Add(uiLanguage);
Grid.SetColumn(right,1);header.Children.Add(right);
}
/// <summary>
/// Five columns: left card, 8-pixel splitter, centre card that takes the remaining width with a
/// minimum of 180, another splitter, and the right card. The side column objects are fields so the
/// resize handler can change their widths.
/// </summary>
void BuildWorkspace(Grid root){
var grid=new Grid{Margin=new Thickness(18,0,18,12)};
grid.ColumnDefinitions.Add(leftColumn);
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});
grid.ColumnDefinitions.Add(new ColumnDefinition{MinWidth=180});
grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(8)});
grid.ColumnDefinitions.Add(rightColumn);
Grid.SetRow(grid,2);root.Children.Add(grid);
var left=Card();left.Child=LeftPanel();
Grid.SetColumn(left,0);grid.Children.Add(left);
// Native-style draggable dividers remove the need for a scrollbar between the
// document and text panes.
var leftSplit=new GridSplitter{Width=8,HorizontalAlignment=HorizontalAlignment.Stretch,Background=Brushes.Transparent};
Grid.SetColumn(leftSplit,1);grid.Children.Add(leftSplit);
var center=Card();center.Child=CenterPanel();
Grid.SetColumn(center,2);grid.Children.Add(center);
var rightSplit=new GridSplitter{Width=8,HorizontalAlignment=HorizontalAlignment.Stretch,Background=Brushes.Transparent};
Grid.SetColumn(rightSplit,3);grid.Children.Add(rightSplit);
// Only the right card is wrapped in a vertical ScrollViewer, so the search and dictionary controls
// stay reachable when the window is short.
var right=Card();right.Child=new ScrollViewer{Content=RightPanel(),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,PanningMode=PanningMode.VerticalOnly};
Grid.SetColumn(right,4);grid.Children.Add(right);
}
UIElement LeftPanel(){
var grid=new Grid();
grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(52)});
grid.RowDefinitions.Add(new RowDefinition());
grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var title=T("pages",18,FontWeights.Bold,Ink);
title.Margin=new Thickness(17,13,10,8);
grid.Children.Add(title);
pageList.BorderThickness=new Thickness(0);
pageList.Background=Brushes.Transparent;
pageList.Margin=new Thickness(8,0,8,4);
pageList.HorizontalContentAlignment=HorizontalAlignment.Stretch;
// The item template is built in code and binds each row's text to the page's Display property;
// Renumber refreshes the list so changed numbers show up.
var template=new DataTemplate(typeof(OcrPage));
var text=new FrameworkElementFactory(typeof(TextBlock));
text.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Display"));
text.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
text.SetValue(TextBlock.FontSizeProperty,15.0);
text.SetValue(TextBlock.PaddingProperty,new Thickness(8));
template.VisualTree=text;pageList.ItemTemplate=template;
Grid.SetRow(pageList,1);grid.Children.Add(pageList);
var actions=new WrapPanel{Margin=new Thickness(8,5,8,10)};
actions.Children.Add(SmallButton("up","arrow_up",MoveUp));
actions.Children.Add(SmallButton("down","arrow_down",MoveDown));
actions.Children.Add(SmallButton("rotate_left","arrow_undo",RotateLeft));
actions.Children.Add(SmallButton("rotate_right","arrow_redo",RotateRight));
actions.Children.Add(SmallButton("remove","delete",RemovePage));
Grid.SetRow(actions,2);grid.Children.Add(actions);
return grid;
}
UIElement CenterPanel(){
var grid=new Grid();
grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto,MinHeight=52});
grid.RowDefinitions.Add(new RowDefinition());
var header=new Grid{Margin=new Thickness(17,8,12,6)};
header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
header.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var title=T("preview",18,FontWeights.Bold,Ink);
title.VerticalAlignment=VerticalAlignment.Center;
title.TextWrapping=TextWrapping.Wrap;
title.Margin=new Thickness(0,0,0,2);
header.Children.Add(title);
showBoxes.Content=T("show_boxes",14,FontWeights.SemiBold,Muted);
showBoxes.VerticalAlignment=VerticalAlignment.Center;
showBoxes.HorizontalAlignment=HorizontalAlignment.Left;
Grid.SetRow(showBoxes,1);header.Children.Add(showBoxes);
grid.Children.Add(header);
preview.Focusable=true;
AutomationProperties.SetName(preview,L.T("preview"));
Grid.SetRow(preview,1);grid.Children.Add(preview);
return grid;
}
UIElement RightPanel(){
var grid=new Grid();
grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(52)});
grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
grid.RowDefinitions.Add(new RowDefinition());
grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
var title=T("text",18,FontWeights.Bold,Ink);title.Margin=new Thickness(17,13,10,8);grid.Children.Add(title);
var findPanel=new StackPanel{Margin=new Thickness(13,2,13,6)};
var findRow=new Grid();
findRow.ColumnDefinitions.Add(new ColumnDefinition());
findRow.ColumnDefinitions.Add(new ColumnDefinition());
findBox.Margin=new Thickness(0,0,6,5);findBox.Height=38;findBox.FontSize=16;findBox.ToolTip=L.T("search");
AutomationProperties.SetName(findBox,L.T("search"));
replaceBox.Margin=new Thickness(0,0,0,5);replaceBox.Height=38;replaceBox.FontSize=16;replaceBox.ToolTip=L.T("replace");
AutomationProperties.SetName(replaceBox,L.T("replace"));
findRow.Children.Add(findBox);Grid.SetColumn(replaceBox,1);findRow.Children.Add(replaceBox);
findPanel.Children.Add(findRow);
var options=new WrapPanel();
// Index 0 means the current page and index 1 means the entire document (the default); SearchPages
// and ApplyLanguage both rely on this order.
searchScope.Width=145;searchScope.Height=36;searchScope.FontSize=14;searchScope.Items.Add(L.T("current_page"));searchScope.Items.Add(L.T("entire_document"));searchScope.SelectedIndex=1;searchScope.SelectionChanged+=delegate{UpdateSearchCount();};options.Children.Add(searchScope);
matchCase.Content=T("match_case",14,FontWeights.Normal,Ink);matchCase.Margin=new Thickness(8,7,4,0);matchCase.Checked+=delegate{UpdateSearchCount();};matchCase.Unchecked+=delegate{UpdateSearchCount();};options.Children.Add(matchCase);
wholeWord.Content=T("whole_word",14,FontWeights.Normal,Ink);wholeWord.Margin=new Thickness(8,7,4,0);wholeWord.Checked+=delegate{UpdateSearchCount();};wholeWord.Unchecked+=delegate{UpdateSearchCount();};options.Children.Add(wholeWord);
searchCount.FontSize=14;searchCount.Foreground=Muted;searchCount.Margin=new Thickness(8,8,0,0);options.Children.Add(searchCount);
findPanel.Children.Add(options);
var replaceRow=new WrapPanel{Margin=new Thickness(0,4,0,0)};
replaceRow.Children.Add(SmallButton("find_prev","arrow_up",FindPrevious));
replaceRow.Children.Add(SmallButton("find_next","arrow_down",FindNext));
replaceRow.Children.Add(SmallButton("replace_current","arrow_redo",ReplaceCurrent));
replaceRow.Children.Add(SmallButton("replace_document","select_all_off",ReplaceDocument));
replaceRow.Children.Add(SmallButton("undo_document","arrow_undo",UndoDocument));
findPanel.Children.Add(replaceRow);
Grid.SetRow(findPanel,1);grid.Children.Add(findPanel);
editor.AcceptsReturn=true;editor.AcceptsTab=true;editor.TextWrapping=TextWrapping.Wrap;editor.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;editor.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
editor.FontFamily=new FontFamily("Segoe UI");editor.FontSize=17;TextBlock.SetLineHeight(editor,27);editor.Padding=new Thickness(13);
// The editor starts read-only; PageChanged unlocks it only for a selected page that has an image
// path, so PDFs not yet recognized and cancelled placeholders cannot be typed into.
editor.BorderThickness=new Thickness(1,0,1,0);editor.BorderBrush=Outline;editor.IsReadOnly=true;
AutomationProperties.SetName(editor,L.T("text"));
Grid.SetRow(editor,2);grid.Children.Add(editor);
var footer=new Grid{Margin=new Thickness(12,8,12,10)};
footer.ColumnDefinitions.Add(new ColumnDefinition());footer.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
var actions=new WrapPanel();
actions.Children.Add(SmallButton("copy_page","copy",CopyPage));
actions.Children.Add(SmallButton("copy_all","select_all_off",CopyAll));
actions.Children.Add(SmallButton("restore","arrow_undo",RestoreText));
actions.Children.Add(SmallButton("review_suspect","highlight",ReviewSuspect));
actions.Children.Add(SmallButton("add_dictionary","checkmark_circle",AddDictionaryWord));
actions.Children.Add(SmallButton("import_dictionary","folder_add",ImportDictionary));
footer.Children.Add(actions);pageMeta.FontSize=14;pageMeta.Foreground=Muted;pageMeta.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(pageMeta,1);footer.Children.Add(pageMeta);
Grid.SetRow(footer,3);grid.Children.Add(footer);
return grid;
}
/// <summary>
/// Rounded white card; ClipToBounds keeps children inside the rounded corners.
/// </summary>
Border Card(){return new Border{Background=Brushes.White,BorderBrush=Outline,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),ClipToBounds=true};}
/// <summary>
/// The translation key is stored in Tag so UpdateTree can re-translate this text block after a
/// language change.
/// </summary>
TextBlock T(string key,double size,FontWeight weight,Brush brush){return new TextBlock{Tag=key,Text=L.T(key),FontSize=size,FontWeight=weight,Foreground=brush,TextWrapping=TextWrapping.Wrap};}
/// <summary>
/// The automation name is set from the same key, and UpdateTree later refreshes it from the label's
/// Tag.
/// </summary>
Button Button(string key,string icon,RoutedEventHandler click,bool primary=false){var b=new Button{Height=46,Margin=new Thickness(0,0,9,8),Padding=new Thickness(12,5,13,5),Background=primary?TealPale:(Brush)Brushes.White,Foreground=Ink,BorderBrush=primary?new SolidColorBrush(Color.FromRgb(92,201,185)):Outline,BorderThickness=new Thickness(1),FontWeight=FontWeights.SemiBold,FontSize=15,Cursor=System.Windows.Input.Cursors.Hand};b.Content=ButtonContent(key,icon);b.Click+=click;AutomationProperties.SetName(b,L.T(key));return b;}
Button SmallButton(string key,string icon,RoutedEventHandler click){var b=Button(key,icon,click);b.Height=39;b.Padding=new Thickness(8,3,9,3);b.Margin=new Thickness(0,0,6,5);b.FontSize=14;return b;}
StackPanel ButtonContent(string key,string icon){
var panel=new StackPanel{Orientation=Orientation.Horizontal};
var image=new Image{Width=20,Height=20,Margin=new Thickness(0,0,7,0)};
// If the icon file is missing, the Image stays empty but still takes its 20-pixel slot, so button
// labels stay aligned.
string path=System.IO.Path.Combine(new[]{AppDomain.CurrentDomain.BaseDirectory,"assets","icons","light",icon+"-20.png"});
// OnLoad reads the whole file during EndInit and releases it, and Freeze makes the bitmap
// read-only.
if(File.Exists(path)){var source=new BitmapImage();source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.UriSource=new Uri(path);source.EndInit();source.Freeze();image.Source=source;}
panel.Children.Add(image);
var label=T(key,15,FontWeights.SemiBold,Ink);label.VerticalAlignment=VerticalAlignment.Center;panel.Children.Add(label);
return panel;
}
StackPanel LabeledCombo(string key,ComboBox combo,double width){var panel=new StackPanel{Margin=new Thickness(4,0,10,8)};panel.Children.Add(T(key,12,FontWeights.SemiBold,Muted));combo.Width=width;combo.Height=31;combo.FontSize=14;AutomationProperties.SetName(combo,L.T(key));panel.Children.Add(combo);return panel;}
StackPanel LabeledText(string key,TextBox box,double width){var panel=new StackPanel{Margin=new Thickness(4,0,10,8)};panel.Children.Add(T(key,12,FontWeights.SemiBold,Muted));box.Width=width;box.Height=31;box.FontSize=14;box.Padding=new Thickness(5,2,5,2);AutomationProperties.SetName(box,L.T(key));panel.Children.Add(box);return panel;}
void ConfigureOption(CheckBox box,string key,bool value,Panel parent){box.Content=T(key,14,FontWeights.SemiBold,Ink);box.IsChecked=value;box.MinHeight=38;box.Margin=new Thickness(5,7,9,5);AutomationProperties.SetName(box,L.T(key));parent.Children.Add(box);}
/// <summary>
/// Example: "Original" selected with quality 75 gives TargetDpi 0 and JpegQuality 75. Each check
/// box counts only when it is checked; an indeterminate state counts as off.
/// </summary>
PreprocessOptions CurrentOptions(){int dpi=targetDpi.SelectedItem is int?(int)targetDpi.SelectedItem:0;int quality=outputQuality.SelectedItem is int?(int)outputQuality.SelectedItem:90;return new PreprocessOptions{AutoEnhance=autoEnhance.IsChecked==true,Deskew=deskew.IsChecked==true,Perspective=perspective.IsChecked==true,CropWhite=cropWhite.IsChecked==true,Grayscale=grayscale.IsChecked==true,BlackWhite=blackWhite.IsChecked==true,Denoise=denoise.IsChecked==true,TargetDpi=dpi,JpegQuality=quality};}
/// <summary>
/// The page range is saved together with the cleanup options, so a reset or a recognition run also
/// persists the range text.
/// </summary>
void SaveProcessingSettings(PreprocessOptions options,string selection){settings.AutoEnhance=options.AutoEnhance;settings.Deskew=options.Deskew;settings.Perspective=options.Perspective;settings.CropWhite=options.CropWhite;settings.Grayscale=options.Grayscale;settings.BlackWhite=options.BlackWhite;settings.Denoise=options.Denoise;settings.TargetDpi=options.TargetDpi;settings.JpegQuality=options.JpegQuality;settings.PageRange=selection;settings.Save();}
/// <summary>
/// Resetting selects "Original" and 90, both of which exist in the combos, then writes the cleared
/// options to settings right away.
/// </summary>
void ResetCleanup(object sender,RoutedEventArgs e){autoEnhance.IsChecked=deskew.IsChecked=perspective.IsChecked=cropWhite.IsChecked=grayscale.IsChecked=blackWhite.IsChecked=denoise.IsChecked=false;targetDpi.SelectedItem="Original";outputQuality.SelectedItem=90;SaveProcessingSettings(CurrentOptions(),String.IsNullOrWhiteSpace(pageRange.Text)?"all":pageRange.Text);status.Text=L.T("cleanup_reset");}
/// <summary>
/// The preview needs an image file on disk, so it is refused for unrecognized PDFs and placeholder
/// pages. Errors from the dialog are shown instead of being thrown.
/// </summary>
void PreviewCleanup(object sender,RoutedEventArgs e){OcrPage page=pageList.SelectedItem as OcrPage;string image=page==null?null:page.ImagePath;if(String.IsNullOrWhiteSpace(image) || !File.Exists(image)){status.Text=L.T("no_page");return;}try{new PreprocessPreviewDialog(this,image,CurrentOptions(),cacheFolder).ShowDialog();}catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}}
IList<OcrLanguage> SafeLanguages(){try{return engine.ListLanguages();}catch(Exception ex){status.Text=ex.Message;return new List<OcrLanguage>();}}
/// <summary>
/// The first filter lists the supported image and PDF extensions, the same list AddFiles accepts;
/// the dialog opens in the last used folder if it still exists.
/// </summary>
void AddClicked(object s,RoutedEventArgs e){var dialog=new OpenFileDialog{Multiselect=true,Filter=L.T("all_files")+"|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.pdf|All files|*.*",InitialDirectory=Directory.Exists(settings.LastFolder)?settings.LastFolder:null};if(dialog.ShowDialog(this)==true)AddFiles(dialog.FileNames);}
/// <summary>
/// Scanner access goes through WIA COM objects, created by ProgID and called late-bound through
/// dynamic. Errors raised here carry a "WIA-" code and are shown as they are; any other exception
/// is replaced by the generic WIA-E002 message.
/// </summary>
void ScanClicked(object s,RoutedEventArgs e){
try{
// GetTypeFromProgID returns null when the ProgID is not registered, which leads to the WIA-E001
// error.
var managerType=Type.GetTypeFromProgID("WIA.DeviceManager");var dialogType=Type.GetTypeFromProgID("WIA.CommonDialog");
if(dialogType==null || managerType==null) throw new InvalidOperationException("WIA-E001: "+L.T("wia_unavailable"));
dynamic manager=Activator.CreateInstance(managerType);
// The device count is checked before any dialog opens, so a machine without scanners gets WIA-E003
// instead of an empty picker.
if((int)manager.DeviceInfos.Count==0) throw new InvalidOperationException("WIA-E003: "+L.T("wia_no_device"));
dynamic dialog=Activator.CreateInstance(dialogType);
// Scanner device, colour intent, maximum quality, JPEG format; the device selection and scanner dialogs are shown.
dynamic result=dialog.ShowAcquireImage(1,1,131072,"{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",true,true,false);
// A null result is treated as the user cancelling the acquisition and only updates the status
// text.
if(result==null){status.Text=L.T("wia_cancelled");return;}
// The scan is written into the session folder with a unique name and then goes through AddFiles
// like any other image, so it is deleted with the session.
byte[] bytes=(byte[])result.FileData.BinaryData;string file=Path.Combine(cacheFolder,"scan-"+Guid.NewGuid().ToString("N")+".jpg");File.WriteAllBytes(file,bytes);AddFiles(new[]{file});status.Text=L.T("scan")+" — "+Path.GetFileName(file);
}catch(Exception ex){MessageBox.Show(this,ex.Message.StartsWith("WIA-")?ex.Message:"WIA-E002: No page was acquired. Check the scanner connection and try again.",L.T("app"),MessageBoxButton.OK,MessageBoxImage.Warning);}
}
void RotateLeft(object s,RoutedEventArgs e){RotateSelected(false);}
void RotateRight(object s,RoutedEventArgs e){RotateSelected(true);}
/// <summary>
/// Word and region boxes are in the old image's pixel space (w by h). Clockwise: X = h - Y - height
/// and Y = X. Example: in a 100 by 200 image, box (10,20) sized 30 by 5 becomes (175,10) sized 5 by
/// 30 inside the new 200 by 100 image. Counter-clockwise gives (20,60).
/// </summary>
void RotateSelected(bool clockwise){
var p=pageList.SelectedItem as OcrPage;if(p==null||string.IsNullOrEmpty(p.ImagePath)||!File.Exists(p.ImagePath))return;
// The old dimensions are captured before rotating, because the PixelWidth and PixelHeight
// assignments below overwrite them; unknown sizes fall back to 1.
string output=System.IO.Path.Combine(cacheFolder,"rotated-"+Guid.NewGuid().ToString("N")+".png");int w=p.PixelWidth>0?p.PixelWidth:1,h=p.PixelHeight>0?p.PixelHeight:1;
// The source file is left untouched; the rotated copy is saved as a new PNG in the session folder
// and the page is switched to it. The using block releases the bitmap's hold on the file.
using(var bitmap=new System.Drawing.Bitmap(p.ImagePath)){bitmap.RotateFlip(clockwise?System.Drawing.RotateFlipType.Rotate90FlipNone:System.Drawing.RotateFlipType.Rotate270FlipNone);bitmap.Save(output,System.Drawing.Imaging.ImageFormat.Png);p.PixelWidth=bitmap.Width;p.PixelHeight=bitmap.Height;}
foreach(var word in p.Words){double ox=word.X,oy=word.Y,ow=word.Width,oh=word.Height;if(clockwise){word.X=h-oy-oh;word.Y=ox;}else{word.X=oy;word.Y=w-ox-ow;}word.Width=oh;word.Height=ow;}
foreach(var region in p.Regions??new List<OcrRegion>()){double rx=region.X,ry=region.Y,rw=region.Width,rh=region.Height;if(clockwise){region.X=h-ry-rh;region.Y=rx;}else{region.X=ry;region.Y=w-rx-rw;}region.Width=rh;region.Height=rw;}
// Page sizes in points are swapped to match the rotation, and the preview is reassigned so it
// redraws with the new image and boxes.
p.ImagePath=output;double widthPoints=p.PageWidthPoints;p.PageWidthPoints=p.PageHeightPoints;p.PageHeightPoints=widthPoints;preview.Page=p;pageMeta.Text=p.Words.Count+" "+L.T("words");status.Text=L.T(clockwise?"rotate_right":"rotate_left");
}
/// <summary>
/// An empty page list is refused before the dialog opens. ProjectStore.Save receives a copy of the
/// list, and the chosen folder becomes the default for later dialogs.
/// </summary>
void SaveProject(object s,RoutedEventArgs e){if(pages.Count==0){status.Text=L.T("no_page");return;}
var dialog=new SaveFileDialog{Title=L.T("save_project"),Filter="WelsaTec OCR project|*.uvocr",FileName="OCR-project-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".uvocr",DefaultExt=".uvocr",AddExtension=true,InitialDirectory=Directory.Exists(settings.LastFolder)?settings.LastFolder:null};
if(dialog.ShowDialog(this)!=true)return;
try{ProjectStore.Save(dialog.FileName,pages.ToList());settings.LastFolder=Path.GetDirectoryName(dialog.FileName);settings.Save();status.Text=L.T("project_saved")+" — "+dialog.FileName;}
catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
}
/// <summary>
/// Loading replaces the whole session: any running recognition is cancelled, pages and undo history
/// are cleared, and the session folder is emptied before ProjectStore.Load is given that folder. A
/// recognition still awaiting the engine then finds its page gone and drops its result.
/// </summary>
void OpenProject(object s,RoutedEventArgs e){
var dialog=new OpenFileDialog{Title=L.T("open_project"),Filter="WelsaTec OCR project|*.uvocr",InitialDirectory=Directory.Exists(settings.LastFolder)?settings.LastFolder:null};
if(dialog.ShowDialog(this)!=true)return;
try{
if(cancellation!=null)cancellation.Cancel();
pages.Clear();documentUndo.Clear();
ClearSessionFiles();
foreach(var page in ProjectStore.Load(dialog.FileName,cacheFolder))pages.Add(page);
Renumber();pageList.SelectedIndex=pages.Count>0?0:-1;
settings.LastFolder=Path.GetDirectoryName(dialog.FileName);settings.Save();
status.Text=L.T("project_loaded")+" — "+pages.Count+" "+L.T("pages");
}
catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
}
/// <summary>
/// Paths are normalized to full paths, and a file already loaded under the same path, compared
/// ignoring case, is skipped. Example: dropping "scan.png" twice adds one page.
/// </summary>
void AddFiles(IEnumerable<string> files){
foreach(var file in files){
// Paths that GetFullPath rejects are skipped instead of stopping the whole batch.
string path;try{path=Path.GetFullPath(file);}catch{continue;}
if(!File.Exists(path)||pages.Any(p=>String.Equals(p.InputPath,path,StringComparison.OrdinalIgnoreCase)))continue;
string ext=Path.GetExtension(path).ToLowerInvariant();
if(!new[]{".png",".jpg",".jpeg",".bmp",".tif",".tiff",".gif",".pdf"}.Contains(ext))continue;
// PDFs start with no image path, so they cannot be edited, previewed for cleanup or exported until
// recognition replaces them with rendered pages.
pages.Add(new OcrPage{Number=pages.Count+1,InputPath=path,SourcePath=path,ImagePath=ext==".pdf"?null:path,Status=L.T("waiting")});
settings.LastFolder=Path.GetDirectoryName(path);
}
// The Number assigned in the loop is provisional; Renumber sets the final 1-based numbers, and the
// first page is selected only when nothing was selected.
Renumber();if(pageList.SelectedItem==null&&pages.Count>0)pageList.SelectedIndex=0;
status.Text=pages.Count==0?L.T("drop"):pages.Count+" "+L.T("pages");settings.Save();
}
/// <summary>
/// Clipboard images are saved as PNG in the session folder through AtomicFile, then added like a
/// file, so the paste is deleted with the session.
/// </summary>
void PasteClicked(object s,RoutedEventArgs e){
try{
if(!Clipboard.ContainsImage()){status.Text=L.T("no_page");return;}
Directory.CreateDirectory(cacheFolder);
// The millisecond timestamp gives each paste its own file, so AddFiles' duplicate check does not
// reject a second paste.
string path=Path.Combine(cacheFolder,"clipboard-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".png");
var source=Clipboard.GetImage();
AtomicFile.Write(path,stream=>new PngBitmapEncoder{Frames={BitmapFrame.Create(source)}}.Save(stream));
AddFiles(new[]{path});
}catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
}
/// <summary>
/// Files are recognized one after another, each awaited on a worker task while the UI stays
/// responsive; the loop reads the live page list again after every await because the user can move,
/// clear or replace pages meanwhile.
/// </summary>
async void RecognizeClicked(object s,RoutedEventArgs e){
if(pages.Count==0){status.Text=L.T("drop");return;}
var language=ocrLanguage.SelectedItem as OcrLanguage;
if(language==null){MessageBox.Show(this,L.T("engine_missing")+"\n\n"+L.T("install_hint"),L.T("app"));return;}
// Any earlier token source is cancelled first; the Ctrl+R shortcut also checks that Recognize is
// enabled, so two runs cannot be started from the UI.
if(cancellation!=null)cancellation.Cancel();cancellation=new CancellationTokenSource();recognizeButton.IsEnabled=false;cancelButton.IsEnabled=true;
// The distinct input paths are captured once in list order, so files added during the run are not
// included in it.
string[] inputs=pages.Select(p=>p.InputPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
// The early returns inside this block still pass through the finally below, so the buttons are
// always restored.
try{
foreach(var input in inputs){
// Resolve the original position again for each file: earlier recognitions
// may have replaced pages and moved this source to a different index.
OcrPage firstPage=pages.FirstOrDefault(p=>p.InputPath.Equals(input,StringComparison.OrdinalIgnoreCase));
if(firstPage==null)continue;
// SourcePath is taken from the first page before those pages are replaced, so the result pages
// keep the original source file name.
int index=Math.Max(0,pages.IndexOf(firstPage));string original=firstPage.SourcePath;
// Cancellation is checked between files; the OperationCanceledException raised here is caught by
// the outer handler, which marks every waiting or recognizing page as cancelled.
cancellation.Token.ThrowIfCancellationRequested();
foreach(var p in pages.Where(p=>p.InputPath.Equals(input,StringComparison.OrdinalIgnoreCase)).ToList())p.Status=L.T("recognizing");
status.Text=L.T("recognizing")+" "+System.IO.Path.GetFileName(original);
try{
// Options and the page range are read again for each file, so changes made during a run apply to
// the files not yet started.
var options=CurrentOptions();var pageSelection=String.IsNullOrWhiteSpace(pageRange.Text)?"all":pageRange.Text.Trim();
SaveProcessingSettings(options,pageSelection);
// When the engine throws OcrCancelledException, its partial results are still inserted, followed
// by a cancelled placeholder, and the run stops. Any other exception marks only this file's pages
// as failed and moves on to the next file.
var list=await Task.Run(()=>engine.Recognize(input,language.tag,cacheFolder,cancellation.Token,options,pageSelection));
// Clear and Open project replace the page list while the engine runs; what it returns then belongs
// to no page and is dropped.
if(!pages.Contains(firstPage))return;ReplaceInputPages(input,original,index,list,false);
}catch(OcrCancelledException ex){if(!pages.Contains(firstPage))return;ReplaceInputPages(input,original,index,ex.PartialResults,true);foreach(var p in pages.Where(p=>p.Status==L.T("waiting")||p.Status==L.T("recognizing")))p.Status=L.T("cancel");status.Text=L.T("cancel");return;}
catch(Exception ex){if(!pages.Contains(firstPage))return;foreach(var p in pages.Where(p=>p.InputPath.Equals(input,StringComparison.OrdinalIgnoreCase)))p.Status=L.T("failed")+": "+ex.Message;status.Text=L.T("failed")+": "+System.IO.Path.GetFileName(original);}
}
// The summary adds up the word counts of every page in the list, including pages recognized in
// earlier runs.
status.Text=L.T("done")+" — "+pages.Sum(p=>p.Words.Count)+" "+L.T("words");
}catch(OperationCanceledException){foreach(var p in pages.Where(p=>p.Status==L.T("waiting")||p.Status==L.T("recognizing")))p.Status=L.T("cancel");status.Text=L.T("cancel");}
catch(Exception ex){status.Text=L.T("failed");MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
finally{recognizeButton.IsEnabled=true;cancelButton.IsEnabled=false;}
}
/// <summary>
/// Removes every page of this input, then inserts the results starting at its old position, with
/// each index clamped to the list length. Example: in [A, B, C], B at index 1 yields three pages,
/// so [A, C] becomes [A, B1, B2, B3, C].
/// </summary>
void ReplaceInputPages(string input,string original,int index,IList<OcrResultData> results,bool appendCancelled){
foreach(var old in pages.Where(p=>p.InputPath.Equals(input,StringComparison.OrdinalIgnoreCase)).ToList())pages.Remove(old);
int added=0;
foreach(var item in results??new List<OcrResultData>()){
// Text and OriginalText both start as the engine text, so RestoreText can later undo manual edits.
// A non-empty Error turns that page's status into a failure message.
var page=new OcrPage{InputPath=input,SourcePath=original,ImagePath=item.ImagePath,PixelWidth=item.Width,PixelHeight=item.Height,PageWidthPoints=item.PageWidthPoints,PageHeightPoints=item.PageHeightPoints,Angle=item.Angle,Words=item.Words??new List<OcrWord>(),Regions=item.Regions??new List<OcrRegion>(),Processing=item.Processing??new PreprocessOptions(),Text=item.Text??"",OriginalText=item.Text??"",Status=String.IsNullOrEmpty(item.Error)?L.T("done"):L.T("failed")+": "+item.Error};
pages.Insert(Math.Min(index+added++,pages.Count),page);
}
// The cancelled placeholder has no image path, so it stays read-only and is left out of exports.
if(appendCancelled)pages.Insert(Math.Min(index+added,pages.Count),new OcrPage{InputPath=input,SourcePath=original,Status=L.T("cancel")});
// If the selected page was among those removed, the selection moves to the first inserted page, or
// to the last page when the list has shrunk.
Renumber();if(pageList.SelectedItem==null&&pages.Count>0)pageList.SelectedIndex=Math.Min(index,pages.Count-1);
}
void CancelClicked(object s,RoutedEventArgs e){if(cancellation!=null)cancellation.Cancel();}
/// <summary>
/// Clearing cancels recognition, drops undo history and session files, and empties the editor under
/// suppressEditor so no page is marked as edited.
/// </summary>
void ClearClicked(object s,RoutedEventArgs e){if(cancellation!=null)cancellation.Cancel();pages.Clear();documentUndo.Clear();ClearSessionFiles();preview.Page=null;suppressEditor=true;editor.Clear();suppressEditor=false;editor.IsReadOnly=true;pageMeta.Text="";status.Text=L.T("ready");UpdateSearchCount();}
/// <summary>
/// Also called with null event arguments after a replace or an undo, to reload the editor and the
/// metadata from the selected page.
/// </summary>
void PageChanged(object s,SelectionChangedEventArgs e){
var page=pageList.SelectedItem as OcrPage;preview.Page=page;
suppressEditor=true;editor.Text=page==null?"":page.Text;suppressEditor=false;
editor.IsReadOnly=page==null||String.IsNullOrEmpty(page.ImagePath);
// Uses the same below-0.72 rule as IsSuspect; a confidence of 0 is not counted as low.
int low=page==null?0:page.Words.Count(w=>w.Confidence>0 && w.Confidence<0.72);
// Example: "12 words · 2 low confidence · angle 1.5°", with the angle shown only when the page has
// one.
pageMeta.Text=page==null?L.T("no_page"):(page.Words.Count+" "+L.T("words")+"  ·  "+low+" "+L.T("low_confidence")+(page.Angle.HasValue?"  ·  "+L.T("angle")+" "+page.Angle.Value.ToString("0.0")+"°":""));
UpdateSearchCount();
}
/// <summary>
/// Every user keystroke copies the whole editor text into the selected page and marks it edited.
/// </summary>
void EditorChanged(object s,TextChangedEventArgs e){
if(suppressEditor)return;var page=pageList.SelectedItem as OcrPage;if(page==null)return;page.Text=editor.Text;page.Status=L.T("edited");
}
/// <summary>
/// Entire-document scope skips pages with empty text, but current-page scope returns the selected
/// page even when it is empty, and nothing at all when no page is selected.
/// </summary>
IEnumerable<OcrPage> SearchPages(){
var current=pageList.SelectedItem as OcrPage;
if(searchScope.SelectedIndex!=0)return pages.Where(p => !String.IsNullOrEmpty(p.Text));
return current==null?Enumerable.Empty<OcrPage>():new[] {current};
}
List<SearchHit> SearchHits(){return DocumentSearch.Find(SearchPages(),findBox.Text,matchCase.IsChecked==true,wholeWord.IsChecked==true);}
void UpdateSearchCount(){int count=SearchHits().Count;searchCount.Text=count+" "+L.T("results_count");}
void FindPrevious(object s,RoutedEventArgs e){FindHit(false);}void FindNext(object s,RoutedEventArgs e){FindHit(true);}
/// <summary>
/// Goes to the first hit after the caret, or on a later page, in the order DocumentSearch returns
/// hits; if there is none, it wraps to the first hit (or the last when searching backward). With no
/// page selected, IndexOf gives -1, so forward starts at the first hit.
/// </summary>
void FindHit(bool forward){
var hits=SearchHits();if(hits.Count==0){status.Text="0 "+L.T("results_count");return;}
var current=pageList.SelectedItem as OcrPage;int caret=editor.SelectionStart;SearchHit target=null;
if(forward)target=hits.FirstOrDefault(h=>pages.IndexOf(h.Page)>pages.IndexOf(current) || (ReferenceEquals(h.Page,current) && h.Start>caret));
else target=hits.LastOrDefault(h=>pages.IndexOf(h.Page)<pages.IndexOf(current) || (ReferenceEquals(h.Page,current) && h.Start<caret));
if(target==null)target=forward?hits[0]:hits[hits.Count-1];
SelectHit(target);status.Text=(hits.IndexOf(target)+1)+"/"+hits.Count+" "+L.T("results_count");
}
/// <summary>
/// Changing the selected page makes PageChanged reload the editor, so the selection is clamped to
/// the loaded text length in case it differs from the text that was searched.
/// </summary>
void SelectHit(SearchHit hit){
if(!ReferenceEquals(pageList.SelectedItem,hit.Page))pageList.SelectedItem=hit.Page;
editor.Focus();editor.Select(Math.Min(hit.Start,editor.Text.Length),Math.Min(hit.Length,Math.Max(0,editor.Text.Length-hit.Start)));
editor.ScrollToLine(editor.GetLineIndexFromCharacterIndex(editor.SelectionStart));
}
/// <summary>
/// The first click, when the selection is not a match, only moves to the next match; a second click
/// replaces it. The comparison follows Match case only.
/// </summary>
void ReplaceCurrent(object s,RoutedEventArgs e){
if(editor.IsReadOnly || String.IsNullOrEmpty(findBox.Text))return;
var selected=editor.SelectedText;var comparison=matchCase.IsChecked==true?StringComparison.Ordinal:StringComparison.OrdinalIgnoreCase;
if(!selected.Equals(findBox.Text,comparison)){FindHit(true);return;}
// Replacing through SelectedText raises EditorChanged, so page.Text and the edited status update
// there; this single replace is not pushed onto documentUndo.
int caret=editor.SelectionStart;editor.SelectedText=replaceBox.Text??"";editor.Select(caret,(replaceBox.Text??"").Length);UpdateSearchCount();
}
/// <summary>
/// The snapshot is taken before replacing and pushed only when at least one replacement happened;
/// only pages whose text actually changed are marked edited, and PageChanged reloads the editor
/// with the new text.
/// </summary>
void ReplaceDocument(object s,RoutedEventArgs e){
if(String.IsNullOrEmpty(findBox.Text))return;
var affected=SearchPages().ToList();
var snapshot=affected.ToDictionary(p=>p,p=>p.Text);
int count=DocumentSearch.Replace(affected,findBox.Text,replaceBox.Text,matchCase.IsChecked==true,wholeWord.IsChecked==true);
if(count>0){documentUndo.Push(snapshot);foreach(var page in affected.Where(p=>snapshot[p]!=p.Text))page.Status=L.T("edited");PageChanged(this,null);}status.Text=count+" "+L.T("results_count");UpdateSearchCount();
}
/// <summary>
/// Pages removed since the snapshot was taken are skipped; the restored pages are marked edited
/// rather than returned to their earlier status.
/// </summary>
void UndoDocument(object s,RoutedEventArgs e){
if(documentUndo.Count==0)return;
var snapshot=documentUndo.Pop();
foreach(var item in snapshot)if(pages.Contains(item.Key)){item.Key.Text=item.Value;item.Key.Status=L.T("edited");}
PageChanged(this,null);UpdateSearchCount();status.Text=L.T("undo_document");
}
/// <summary>
/// Selects the first match of the word's text in the editor, ignoring case, which may be a
/// different occurrence when the word repeats on the page.
/// </summary>
void PreviewWordSelected(OcrWord word){
if(word==null || String.IsNullOrEmpty(word.Text))return;
int index=editor.Text.IndexOf(word.Text,StringComparison.CurrentCultureIgnoreCase);
if(index>=0){editor.Focus();editor.Select(index,word.Text.Length);editor.ScrollToLine(editor.GetLineIndexFromCharacterIndex(index));}
// Example: a confidence of 0.834 is shown as "83%" followed by the reason; words with confidence 0
// leave the status unchanged.
if(word.Confidence>0)status.Text=L.T("confidence")+" "+(word.Confidence*100).ToString("0")+"% — "+(word.ConfidenceReason??"");
}
/// <summary>
/// Finds the run of letters, digits and underscores around the caret and highlights the first word
/// on the page with that text. Example: in "ab cd" with the caret on the space at index 2, the scan
/// runs back over "ab" and selects that word.
/// </summary>
void EditorSelectionChanged(object s,RoutedEventArgs e){
var page=pageList.SelectedItem as OcrPage;if(page==null||page.Words.Count==0||editor.Text.Length==0)return;
// Clamping to Length - 1 lets a caret at the very end still look at the last character.
int pos=Math.Min(editor.SelectionStart,editor.Text.Length-1);
int start=pos,end=pos;
while(start>0 && (Char.IsLetterOrDigit(editor.Text[start-1])||editor.Text[start-1]=='_'))start--;
while(end<editor.Text.Length && (Char.IsLetterOrDigit(editor.Text[end])||editor.Text[end]=='_'))end++;
// Reached when the caret sits on a non-word character at the start of a word-free stretch, such as
// position 0 on a space.
if(end<=start)return;
string token=editor.Text.Substring(start,end-start);
var match=page.Words.FirstOrDefault(w=>String.Equals(w.Text,token,StringComparison.CurrentCultureIgnoreCase));
if(match!=null && !ReferenceEquals(preview.SelectedWord,match)){preview.SelectedWord=match;preview.InvalidateVisual();}
}
void CopyPage(object s,RoutedEventArgs e){var page=pageList.SelectedItem as OcrPage;if(page!=null)Clipboard.SetText(page.Text??"");}
/// <summary>
/// Copies every page through the TXT exporter, including pages without images, unlike
/// ExportClicked, which filters them out.
/// </summary>
void CopyAll(object s,RoutedEventArgs e){Clipboard.SetText(ExportWriter.Build("TXT",pages.ToList()));}
/// <summary>
/// Restores the engine text and the "done" status; the editor is reloaded under suppressEditor so
/// the restore does not count as an edit.
/// </summary>
void RestoreText(object s,RoutedEventArgs e){var page=pageList.SelectedItem as OcrPage;if(page==null)return;page.Text=page.OriginalText;page.Status=L.T("done");suppressEditor=true;editor.Text=page.Text;suppressEditor=false;}
/// <summary>
/// Layout editing needs recognized words; when the dialog is accepted, its regions replace the
/// page's regions entirely.
/// </summary>
void EditLayout(object sender,RoutedEventArgs e){
var page=pageList.SelectedItem as OcrPage;
if(page==null||page.Words.Count==0){status.Text=L.T("no_page");return;}
var dialog=new LayoutEditorDialog(this,page);
if(dialog.ShowDialog()==true){
page.Regions=dialog.Result.ToList();page.Status=L.T("edited");preview.InvalidateVisual();
status.Text=L.T("layout_saved")+" — "+page.Regions.Count;
}
}
/// <summary>
/// Each click moves to the next suspect word on the selected page and wraps around. Example: with
/// three suspects the index goes 0, 1, 2, 0.
/// </summary>
void ReviewSuspect(object s,RoutedEventArgs e){
var page=pageList.SelectedItem as OcrPage;if(page==null)return;
var words=page.Words.Where(IsSuspect).ToList();if(words.Count==0){status.Text="0 "+L.T("suspect_words");return;}
suspectIndex=(suspectIndex+1)%words.Count;var word=words[suspectIndex];PreviewWordSelected(word);preview.SelectedWord=word;preview.InvalidateVisual();
status.Text=FormatSuspectStatus(word,suspectIndex+1,words.Count);
}
/// <summary>
/// Joins the non-blank parts with " — ". Example: 2 of 5, word "l0t" at 0.61 with no reason gives
/// "2/5 suspect — \"l0t\" — confidence 61%" in the current language.
/// </summary>
internal static string FormatSuspectStatus(OcrWord word,int index,int total){
string summary=index+"/"+total+" "+L.T("suspect_words");
string text=word==null?"":(word.Text??"");
string confidence=word==null||word.Confidence<=0?"":L.T("confidence")+" "+(word.Confidence*100).ToString("0")+"%";
string reason=word==null?"":(word.ConfidenceReason??"");
return String.Join(" — ",new[]{summary,String.IsNullOrWhiteSpace(text)?"":"\""+text+"\"",confidence,reason}.Where(x=>!String.IsNullOrWhiteSpace(x)));
}
/// <summary>
/// Checks run in a fixed order: a user-dictionary entry clears the word first, then low confidence,
/// then a question mark or replacement character, then a mix of letters and digits longer than two
/// characters. Example: "A4" is not flagged, while "B12" is unless it is in the dictionary.
/// </summary>
bool IsSuspect(OcrWord word){
string text=word==null?"":(word.Text??"");
if(userDictionary.Contains(text))return false;
if(word!=null && word.Confidence>0 && word.Confidence<0.72)return true;
if(text.IndexOf('?')>=0 || text.IndexOf('�')>=0)return true;
bool hasLetter=text.Any(Char.IsLetter),hasDigit=text.Any(Char.IsDigit);
return text.Length>2 && hasLetter && hasDigit;
}
/// <summary>
/// Reads trimmed, non-empty lines; a missing or unreadable file leaves the dictionary empty without
/// an error.
/// </summary>
void LoadUserDictionary(){try{if(File.Exists(DictionaryPath))foreach(var word in File.ReadAllLines(DictionaryPath,Encoding.UTF8).Select(x=>x.Trim()).Where(x=>x.Length>0))userDictionary.Add(word);}catch{}}
void SaveUserDictionary(){
string folder=Path.GetDirectoryName(DictionaryPath);Directory.CreateDirectory(folder);
AtomicFile.Write(DictionaryPath,stream=>{
// Writes a sorted, newline-separated list with a trailing newline, UTF-8 without a BOM, through
// AtomicFile.
var bytes=new UTF8Encoding(false).GetBytes(String.Join("\n",userDictionary.OrderBy(x=>x,StringComparer.CurrentCultureIgnoreCase))+"\n");
stream.Write(bytes,0,bytes.Length);
});
}
/// <summary>
/// The word comes from the preview's selected word, not the editor. A word already present,
/// ignoring case, is not written again, but the status still reports it as saved.
/// </summary>
void AddDictionaryWord(object sender,RoutedEventArgs e){
var word=preview.SelectedWord;
if(word==null || String.IsNullOrWhiteSpace(word.Text)){status.Text=L.T("select_word");return;}
if(userDictionary.Add(word.Text.Trim()))SaveUserDictionary();
status.Text=L.T("dictionary_saved")+" — "+word.Text;
}
/// <summary>
/// Lines starting with '#' and blank lines are skipped; the count shown is the number of new
/// entries, so duplicates already present are not counted.
/// </summary>
void ImportDictionary(object sender,RoutedEventArgs e){
var dialog=new OpenFileDialog{Title=L.T("import_dictionary"),Filter="Text word list|*.txt;*.dic|All files|*.*"};
if(dialog.ShowDialog(this)!=true)return;
try{
int before=userDictionary.Count;
foreach(var word in File.ReadAllLines(dialog.FileName,Encoding.UTF8).Select(x=>x.Trim()).Where(x=>x.Length>0&&!x.StartsWith("#")))userDictionary.Add(word);
SaveUserDictionary();
status.Text=L.T("dictionary_saved")+" — "+(userDictionary.Count-before);
}catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
}
/// <summary>
/// Only pages whose image file still exists are exported, so unrecognized PDFs and cancelled
/// placeholders are left out.
/// </summary>
void ExportClicked(object s,RoutedEventArgs e){
var exportPages=pages.Where(p=>!String.IsNullOrEmpty(p.ImagePath)&&File.Exists(p.ImagePath)).ToList();
if(exportPages.Count==0){status.Text=L.T("no_page");return;}
// A missing format selection falls back to TXT; the extension and file filter come from the
// format.
string format=exportFormat.SelectedItem as String??"TXT";string ext=ExportWriter.Extension(format);
var dialog=new SaveFileDialog{Title=L.T("save"),Filter=format+"|*"+ext,FileName="OCR-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+ext,DefaultExt=ext,AddExtension=true,InitialDirectory=Directory.Exists(settings.LastFolder)?settings.LastFolder:null};
if(dialog.ShowDialog(this)!=true)return;
try{ExportWriter.Save(dialog.FileName,format,exportPages);status.Text=L.T("save")+" — "+dialog.FileName;
settings.LastFolder=Path.GetDirectoryName(dialog.FileName);settings.Save();}
catch(Exception ex){MessageBox.Show(this,ex.Message,L.T("app"),MessageBoxButton.OK,MessageBoxImage.Error);}
}
void MoveUp(object s,RoutedEventArgs e){Move(-1);}void MoveDown(object s,RoutedEventArgs e){Move(1);}
/// <summary>
/// Moves the page one place within the bounds of the list, renumbers the pages and selects the
/// moved page again.
/// </summary>
void Move(int delta){var page=pageList.SelectedItem as OcrPage;if(page==null)return;int index=pages.IndexOf(page);int target=index+delta;if(target<0||target>=pages.Count)return;pages.Move(index,target);Renumber();pageList.SelectedItem=page;}
void RemovePage(object s,RoutedEventArgs e){
// The page is removed before the cleanup call so DeleteOwnedFileIfUnused does not find the page
// itself still referring to its image.
var page=pageList.SelectedItem as OcrPage;if(page==null)return;int index=pages.IndexOf(page);pages.Remove(page);DeleteOwnedFileIfUnused(page.ImagePath);Renumber();
if(pages.Count>0)pageList.SelectedIndex=Math.Min(index,pages.Count-1);
}

/// <summary>
/// Called after a page removal. The file is deleted only when no remaining page refers to it and it
/// lies inside this session's folder.
/// </summary>
void DeleteOwnedFileIfUnused(string path){
// Remove an orphaned bitmap only when it lies inside this session's cache folder
// and no remaining page refers to it.
try{
if(String.IsNullOrWhiteSpace(path)||pages.Any(p=>String.Equals(p.ImagePath,path,StringComparison.OrdinalIgnoreCase)))return;
// The trailing separator stops a sibling folder from passing the prefix test. Example: root
// ".../session-ab/" does not match ".../session-abc/x.png".
var full=Path.GetFullPath(path);var root=Path.GetFullPath(cacheFolder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
if(full.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&File.Exists(full))File.Delete(full);
}catch{}
}
// Remove only transient files owned by this session, keeping the session lock.
void ClearSessionFiles(){
try{
// The .lock file is kept because the open session stream still holds it; each delete failure is
// ignored so one locked file does not stop the rest.
foreach(var file in Directory.GetFiles(cacheFolder)){
if(String.Equals(Path.GetFileName(file),".lock",StringComparison.OrdinalIgnoreCase))continue;
try{File.Delete(file);}catch{}
}
foreach(var folder in Directory.GetDirectories(cacheFolder)){
try{Directory.Delete(folder,true);}catch{}
}
}catch{}
}
/// <summary>
/// Probes each session folder by opening its .lock exclusively. Opening succeeds only when no other
/// window still holds that lock (OpenOrCreate also covers a missing lock), and then the folder is
/// deleted. A held lock throws, which skips that folder.
/// </summary>
static void CleanupAbandonedSessions(string root){
try{
if(!Directory.Exists(root))return;
foreach(var folder in Directory.GetDirectories(root,"session-*")){
string lockFile=Path.Combine(folder,".lock");
try{using(new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){} Directory.Delete(folder,true);}catch{}
}
}catch{}
}
/// <summary>
/// Deletes that fixed folder whenever it exists; failures are ignored so startup continues.
/// </summary>
static void CleanupLegacyCache(){
// Earlier versions stored page bitmaps here.
try{
string legacy=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WelsaTec","OCR","Cache");
if(Directory.Exists(legacy))Directory.Delete(legacy,true);
}catch{}
}
/// <summary>
/// Numbers are 1-based in list order; Items.Refresh rebuilds the displayed rows so the new numbers
/// show.
/// </summary>
void Renumber(){for(int i=0;i<pages.Count;i++)pages[i].Number=i+1;pageList.Items.Refresh();}
void BoxesChanged(object s,RoutedEventArgs e){preview.ShowBoxes=showBoxes.IsChecked==true;preview.InvalidateVisual();settings.ShowWordBoxes=preview.ShowBoxes;settings.Save();}
void Dropped(object s,DragEventArgs e){if(e.Data.GetDataPresent(DataFormats.FileDrop))AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));}
/// <summary>
/// Ctrl combinations match only when Ctrl is the sole modifier. Ctrl+Z is handled only while
/// documentUndo has entries, otherwise it falls through to the editor's own undo. F3 searches
/// forward, and backward when Shift alone is held.
/// </summary>
void WindowKeys(object s,System.Windows.Input.KeyEventArgs e){
bool control=System.Windows.Input.Keyboard.Modifiers==System.Windows.Input.ModifierKeys.Control;if(control&&e.Key==System.Windows.Input.Key.O){AddClicked(this,new RoutedEventArgs());e.Handled=true;}
else if(control&&e.Key==System.Windows.Input.Key.R){if(recognizeButton.IsEnabled)RecognizeClicked(this,new RoutedEventArgs());e.Handled=true;}
else if(control&&e.Key==System.Windows.Input.Key.S){ExportClicked(this,new RoutedEventArgs());e.Handled=true;}
else if(control&&e.Key==System.Windows.Input.Key.F){findBox.Focus();findBox.SelectAll();e.Handled=true;}
else if(control&&e.Key==System.Windows.Input.Key.Z&&documentUndo.Count>0){UndoDocument(this,new RoutedEventArgs());e.Handled=true;}
else if(e.Key==System.Windows.Input.Key.F3){FindHit(System.Windows.Input.Keyboard.Modifiers!=System.Windows.Input.ModifierKeys.Shift);e.Handled=true;}
else if(e.Key==System.Windows.Input.Key.F6){editor.Focus();e.Handled=true;}
}
/// <summary>
/// The IsLoaded guard ignores selection changes before the window is shown; the chosen code is
/// saved, switched in L and applied across the visual text at once.
/// </summary>
void UiLanguageChanged(object s,SelectionChangedEventArgs e){if(!IsLoaded||uiLanguage.SelectedIndex<0)return;string code=L.Codes[uiLanguage.SelectedIndex];settings.Language=code;settings.Save();L.Use(code);ApplyLanguage();}
/// <summary>
/// Re-translates tagged text blocks and button names, then replaces the two scope items while
/// keeping the selected index.
/// </summary>
void ApplyLanguage(){
Title=L.T("app");UpdateTree(this);
if(searchScope.Items.Count==2){int selected=searchScope.SelectedIndex;searchScope.Items[0]=L.T("current_page");searchScope.Items[1]=L.T("entire_document");searchScope.SelectedIndex=selected<0?1:selected;}
// The status text is reset only when there are no pages; otherwise the current message is left in
// its old language.
status.Text=pages.Count==0?L.T("ready"):status.Text;
AutomationProperties.SetName(uiLanguage,L.T("language"));AutomationProperties.SetName(ocrLanguage,L.T("ocr_language"));AutomationProperties.SetName(pageRange,L.T("page_range"));AutomationProperties.SetName(exportFormat,L.T("format"));AutomationProperties.SetName(pageList,L.T("pages"));AutomationProperties.SetName(preview,L.T("preview"));AutomationProperties.SetName(editor,L.T("text"));AutomationProperties.SetName(searchScope,L.T("entire_document"));UpdateSearchCount();
}
/// <summary>
/// Keeps the window centred but inside the work area. Example: work area 0 to 1366 and width 1334
/// gives Left = max(0, min(32, 16)) = 16.
/// </summary>
void ClampToWorkArea(){Rect work=SystemParameters.WorkArea;MaxWidth=work.Width;MaxHeight=work.Height;Width=Math.Min(ActualWidth>0?ActualWidth:Width,work.Width);Height=Math.Min(ActualHeight>0?ActualHeight:Height,work.Height);Left=Math.Max(work.Left,Math.Min(work.Right-Width,work.Left+(work.Width-Width)/2));Top=Math.Max(work.Top,Math.Min(work.Bottom-Height,work.Top+(work.Height-Height)/2));}
/// <summary>
/// Gives unnamed repeat buttons, such as scrollbar arrows, a readable automation name based on
/// their command parameter, and falls back to "Scroll"; it recurses through the whole visual tree.
/// </summary>
static void NameScrollButtons(DependencyObject node){
if(node==null)return;
var repeat=node as System.Windows.Controls.Primitives.RepeatButton;
if(repeat!=null && String.IsNullOrWhiteSpace(AutomationProperties.GetName(repeat))){
string name="Scroll";string value=repeat.CommandParameter==null?"":repeat.CommandParameter.ToString();
if(value.IndexOf("Decrease",StringComparison.OrdinalIgnoreCase)>=0)name="Scroll backward";
else if(value.IndexOf("Increase",StringComparison.OrdinalIgnoreCase)>=0)name="Scroll forward";
AutomationProperties.SetName(repeat,name);
}
for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++)NameScrollButtons(VisualTreeHelper.GetChild(node,i));
}
/// <summary>
/// Walks the logical tree and re-translates every text block whose Tag holds a key; buttons get
/// their automation name from their label's Tag.
/// </summary>
void UpdateTree(DependencyObject node){
foreach(object child in LogicalTreeHelper.GetChildren(node)){
var t=child as TextBlock; if(t!=null && t.Tag as String!=null)t.Text=L.T((string)t.Tag);
var b=child as Button; var sp=b==null?null:b.Content as StackPanel; var label=sp==null?null:sp.Children.OfType<TextBlock>().FirstOrDefault(); if(label!=null && label.Tag as String!=null)AutomationProperties.SetName(b,L.T((string)label.Tag));
var dep=child as DependencyObject; if(dep!=null)UpdateTree(dep);
}
}
/// <summary>
/// Applied once on Loaded when high contrast is on: controls, borders and text blocks in the
/// logical tree get the system window and text brushes.
/// </summary>
static void ApplyHighContrast(DependencyObject node){
var c=node as Control;
if(c!=null){c.Foreground=SystemColors.WindowTextBrush;c.Background=SystemColors.WindowBrush;c.BorderBrush=SystemColors.WindowTextBrush;}
var b=node as Border;
if(b!=null){b.Background=SystemColors.WindowBrush;b.BorderBrush=SystemColors.WindowTextBrush;}
var text=node as TextBlock;
if(text!=null)text.Foreground=SystemColors.WindowTextBrush;
foreach(object child in LogicalTreeHelper.GetChildren(node)){
var childNode=child as DependencyObject; if(childNode!=null)ApplyHighContrast(childNode);
}
}
}
}
