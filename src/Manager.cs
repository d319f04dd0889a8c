/*
 * Lists the saved zip packs newest first, shows a preview of the selected one, and imports or
 * opens packs on a background task before showing the pet. Each pack's display name comes from a
 * .name file beside its zip. A FileSystemWatcher on the store folder restarts a short timer for
 * each .name change, so a burst of events leads to one Refresh. The busy flag lets one import or
 * open run at a time. The refreshing flag mutes selection handling while the list is rebuilt, and
 * Refresh then calls SelectionChanged itself.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Telrilio.Helper {
internal sealed class Manager : Window {
 readonly ListBox saved;
 readonly Image preview;
 readonly TextBlock previewName;
 /// <summary>
 /// Path whose preview was last requested; a preview that finishes loading is shown only if it
 /// still matches.
 /// </summary>
 string previewFile;
 /// <summary>
 /// True while Refresh rebuilds the list, so the selection events raised by Clear and Add start no
 /// preview loads.
 /// </summary>
 bool refreshing;
 readonly TextBlock status;
 readonly Button importButton, openButton;
 /// <summary>
 /// Held for the whole of Open, so a second import or open started meanwhile returns at once.
 /// </summary>
 bool busy;

 internal Manager() {
  Title = "Telrilio · " + Words.Get(0);
  Width = 560; Height = 432; MinWidth = 390; MinHeight = 345; FontFamily = new FontFamily("Segoe UI"); FontSize = 14; WindowStartupLocation = WindowStartupLocation.CenterScreen; AllowDrop = true;
  Appearance.Apply(this); SetResourceReference(BackgroundProperty, "Surface");
  var root = Appearance.Read<Grid>("LibraryView");
  Content = root;
  saved = (ListBox)root.FindName("Saved");
  preview = (Image)root.FindName("Preview");
  previewName = (TextBlock)root.FindName("PreviewName");
  status = (TextBlock)root.FindName("Status");
  ((TextBlock)root.FindName("Intro")).Text = Words.Get(1);
  ((TextBlock)root.FindName("Heading")).Text = Words.Get(6);
  importButton = (Button)root.FindName("Import");
  openButton = (Button)root.FindName("Open");
  importButton.Content = Words.Get(2);
  openButton.Content = Words.Get(3);
  AutomationProperties.SetName(saved, Words.Get(6));
  importButton.Click += (s, e) => { var open = new OpenFileDialog { Filter = "ZIP (*.zip)|*.zip", Multiselect = false }; if (open.ShowDialog(this) == true) Import(open.FileName); };
  openButton.Click += (s, e) => OpenSelected();
  saved.SelectionChanged += (s, e) => { if (!refreshing) SelectionChanged(); };
  saved.MouseDoubleClick += (s, e) => OpenSelected();
  saved.KeyDown += (s, e) => { if (e.Key == Key.Return) OpenSelected(); };
  PreviewDragOver += (s, e) => { e.Effects = DropFile(e.Data) == null ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; };
  Drop += (s, e) => { var file = DropFile(e.Data); if (file != null) Import(file); e.Handled = true; };
  var refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
  // Stopping first makes the timer fire once per burst, not every 180 ms.
  refreshTimer.Tick += (s, e) => { refreshTimer.Stop(); if (IsLoaded) Refresh(); };
  var files = new FileSystemWatcher(Program.Store.Folder, "*.name") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
  // Stop then Start restarts the countdown, so three events 50 ms apart give one refresh 180 ms
  // after the last.
  FileSystemEventHandler changed = (sender, e) => Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) { refreshTimer.Stop(); refreshTimer.Start(); } }));
  files.Created += changed; files.Changed += changed; files.Deleted += changed; files.EnableRaisingEvents = true;
  Closed += (s, e) => { files.Dispose(); refreshTimer.Stop(); };
  Activated += (s, e) => Refresh();
 }

 internal static string DropFile(System.Windows.IDataObject data) {
  var files = data.GetData(DataFormats.FileDrop) as string[];
  // Only a single dropped file ending in .zip, in any letter case, is accepted; two files give
  // null, so drag-over shows no effect.
  return files != null && files.Length == 1 && string.Equals(Path.GetExtension(files[0]), ".zip", StringComparison.OrdinalIgnoreCase) ? files[0] : null;
 }

 void OpenSelected() { var item = saved.SelectedItem as Item; if (item != null) Open(item.FileName, false); }

 internal void Import(string file) { Open(file, true); }

 internal async void Open(string file, bool importing) {
  if (busy) return;
  busy = true;
  importButton.IsEnabled = openButton.IsEnabled = false;
  status.Text = Words.Get(4);
  try {
   // Importing hands the file to the store, while opening builds the saved role from the file
   // directly; both run off the UI thread.
   var role = await Task.Run(() => importing ? Program.Store.Import(file) : new SavedRole { Hash = Library.Digest(file), Path = file, Pack = RolePack.Read(file) });
   // If the window closed during the work, no pet is shown.
   if (!IsLoaded) return;
   Program.ShowPet(role); Refresh();
   status.Text = role.Pack.Name;
  } catch (Exception) {
   Error();
  } finally {
   busy = false;
   importButton.IsEnabled = true;
   // Open stays disabled unless an item is selected, matching SelectionChanged.
   openButton.IsEnabled = saved.SelectedItem != null;
  }
 }
 internal void Error() { status.Text = Words.Get(5); }

 class Item {
  internal string FileName, Name;
  public override string ToString() { return Name; }
 }

 async void SelectionChanged() {
  var item = saved.SelectedItem as Item;
  openButton.IsEnabled = !busy && item != null;
  string path = item == null ? null : item.FileName;
  // The caption follows the item even when a repeated path skips reloading the same preview.
  previewName.Text = item == null ? "" : item.Name;
  if (previewFile == path) return;
  previewFile = path;
  preview.Source = null;
  if (path == null) return;
  try {
   var image = await Task.Run(() => RolePack.ReadPreview(path));
   // A newer selection made during the load wins, and this stale image is dropped.
   if (previewFile != path) return;
   preview.Source = image;
  } catch (Exception) {
  }
 }

 internal void Refresh() {
  var previous = saved.SelectedItem as Item;
  refreshing = true;
  saved.Items.Clear();
  // A zip with no matching .name file is skipped, and an IOException while reading a name skips
  // only that entry.
  foreach (string file in Directory.EnumerateFiles(Program.Store.Folder, "*.zip").OrderByDescending(File.GetLastWriteTimeUtc)) {
   string name = Path.ChangeExtension(file, ".name");
   try { if (File.Exists(name)) saved.Items.Add(new Item { FileName = file, Name = File.ReadAllText(name) }); } catch (IOException) { }
  }
  // Keeps the earlier selection by file name, falls back to the first item, and leaves nothing
  // selected when the list is empty.
  if (saved.Items.Count > 0) saved.SelectedItem = saved.Items.Cast<Item>().FirstOrDefault(item => previous != null && item.FileName == previous.FileName) ?? saved.Items[0];
  refreshing = false;
  // Called directly because selection events were muted; previewFile stops a reload when the same
  // pack stays selected.
  SelectionChanged();
 }
}}
