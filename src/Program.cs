/*
 * Starts the helper and picks a path from its arguments. A close-for-setup run sets a per-user
 * named event, then waits up to eight seconds in total for other copies of this executable in the
 * session to exit, and sets exit code 1 if any are still running. Any other run builds the WPF
 * app, turns a link or a matching setup file name into a link, fetches the character on a worker
 * task, and shows it, falling back to the library window. Running copies watch that same event and
 * shut down when it is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telrilio.Helper {
	internal static class Program {
		private static Manager manager;
		internal static Library Store;

		[STAThread]
		internal static void Main(string[] args) {
			// The session-local name plus the user's SID limits the close request to this user's
			// copies in this session.
			var setup = @"Local\TorveNex.Setup." + WindowsIdentity.GetCurrent().User.Value;
			if (args.Length == 1 && args[0] == "--close-for-setup") {
				using (var close = new EventWaitHandle(false, EventResetMode.ManualReset, setup)) {
					close.Set();
					var self = Process.GetCurrentProcess();
					var deadline = DateTime.UtcNow.AddSeconds(8);
					foreach (var process in Process.GetProcessesByName(self.ProcessName)) {
						using (process)
						try {
							// Each wait gets only the time left before the shared deadline, but at
							// least 1 ms. Processes that have exited or whose module can't be read
							// throw and are skipped.
							if (process.Id != self.Id && process.SessionId == self.SessionId && string.Equals(process.MainModule.FileName, self.MainModule.FileName, StringComparison.OrdinalIgnoreCase) && !process.WaitForExit(Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds))) Environment.ExitCode = 1;
						}
						catch (InvalidOperationException) {}
						catch (Win32Exception) {}
					}
				}
				return;
			}
			var app = new Application();
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			// Explicit shutdown keeps the app alive while Startup awaits a download with no window
			// open.
			app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			try {
			Store = new Library(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telrilio", "DesktopHelper", "Characters"));
			app.Startup += async (s, e) => {
				var link = args.Length == 1 ? args[0] : null;
				bool setupMode = args.Length == 2 && args[0] == "--setup-file";
				if (setupMode) {
					var name = Regex.Match(args[1], @"\Atelrilio-helper--([a-z0-9][a-z0-9-]{0,149})--([a-f0-9]{64})(?: \(\d+\))?\.exe\z");
					if (name.Success) link = "telrilio-desktop://add/" + name.Groups[1].Value + "/" + name.Groups[2].Value;
				}
				// No arguments, or a setup name that doesn't match, opens the library. Any other
				// argument shape, or a failed launch, shows the library with an error.
				if (link == null && (setupMode || args.Length == 0)) ShowLibrary(); else try { if (link == null) throw new InvalidDataException(); await Launch(link); } catch { ShowLibrary(); manager.Error(); }
				app.ShutdownMode = ShutdownMode.OnLastWindowClose;
				// If the character was already shown elsewhere, no window opened, so the process
				// ends here.
				if (app.Windows.Count == 0) app.Shutdown();
			};
			using (var close = new EventWaitHandle(false, EventResetMode.ManualReset, setup)) {
				// The callback runs on a pool thread, so Shutdown is marshalled to the UI thread,
				// and only once.
				var wait = ThreadPool.RegisterWaitForSingleObject(close, (o, expired) => app.Dispatcher.BeginInvoke(new Action(app.Shutdown)), null, Timeout.Infinite, true);
				try { app.Run(); }
				finally { wait.Unregister(null); }
			}
			} catch { MessageBox.Show(Words.Get(5), Words.Get(0)); }
		}

		internal static void ShowLibrary() {
			if (manager == null) {
				manager = new Manager();
				manager.Closed += (s, e) => manager = null;
			}
			manager.Refresh();
			manager.Show();
			manager.Activate();
		}

		internal static void ShowPet(SavedRole role) {
			bool owns;
			// If another window already holds this hash's mutex, nothing is shown.
			var gate = new Mutex(true, @"Local\TorveNex.Pet." + role.Hash, out owns);
			if (!owns) {
				gate.Dispose();
				return;
			}
			var pet = new Pet(role.Pack, Path.ChangeExtension(role.Path, ".display"));
			pet.Closed += (s, e) => {
				// Released on the same UI thread that created the mutex, as ReleaseMutex requires.
				gate.ReleaseMutex();
				gate.Dispose();
			};
			pet.Show();
		}

		private static async Task Launch(string link) {
			using (var cancel = new CancellationTokenSource()) {
				var panel = new StackPanel { Margin = new Thickness(20) };
				var bar = new ProgressBar { Foreground = Brushes.Plum, Height = 6, IsIndeterminate = true, Margin = new Thickness(0, 10, 0, 3) };
				var info = new TextBlock { Text = Words.Get(4), FontSize = 16 };
				panel.Children.Add(info);
				panel.Children.Add(bar);
				var status = new Window {
					Title = Words.Get(0),
					Content = panel,
					Width = 320,
					SizeToContent = SizeToContent.Height,
					ResizeMode = ResizeMode.NoResize,
					WindowStartupLocation = WindowStartupLocation.CenterScreen
				};
				Appearance.Apply(status);
				status.SetResourceReference(Control.BackgroundProperty, "Night");
				status.SetResourceReference(Control.ForegroundProperty, "Ink");
				var finished = false;
				var statusClosed = false;
				// A user closing the window cancels the work, and finished keeps the close in
				// finally from doing so.
				status.Closed += delegate {
					statusClosed = true;
					if (!finished) cancel.Cancel();
				};
				var progress = new Progress<int>(percent => {
					bar.IsIndeterminate = false;
					bar.Value = percent;
					info.Text = Words.Get(4) + " " + percent + "%";
				});
				var work = Task.Run(() => Store.OpenLink(link, cancel.Token, progress));
				// The status window appears only if the work takes longer than 650 ms.
				var first = await Task.WhenAny(work, Task.Delay(650));
				if (first != work) status.Show();
				try {
					var role = await work;
					if (!cancel.IsCancellationRequested) ShowPet(role);
				}
				catch {
					// After cancellation, failures are swallowed; otherwise Startup catches them
					// and shows the error.
					if (!cancel.IsCancellationRequested) throw;
				}
				finally {
					finished = true;
					if (!statusClosed) status.Close();
				}
			}
		}
	}
}
