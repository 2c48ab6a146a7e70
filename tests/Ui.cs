/*
 * These test helpers run frmMain on one dedicated UI thread and drive a firmware load through its
 * private controls, answering login dialogs and recording message boxes. Run queues an action on
 * that thread and blocks until it ends, rethrowing any exception wrapped. Load builds a form,
 * fills in port, file and delay, and clicks Load. It then pumps events until the worker stops and
 * the button reads Load again, while a timer answers dialogs. Modem starts the Python stub on a
 * port path in its own temp folder and removes both on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATFirmwareUpgrade.Tests
{
	/// <summary>
	/// Drives frmMain as a user would, on a UI thread of its own, answering the dialogs it opens.
	/// </summary>
	class Ui
	{
		public string Status;
		public List<string> Dialogs = new List<string>(); // "caption: text" of each message box

		/// <summary>
		/// Reads a non-public instance field declared on the owner's runtime type by reflection; a
		/// misspelt name makes GetField return null, so the call then throws.
		/// </summary>
		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		// Mono's WindowsFormsSynchronizationContext posts to the first thread that made one: all windows live on that one
		static readonly BlockingCollection<Action> s_uiThread = StartUiThread();

		static BlockingCollection<Action> StartUiThread()
		{
			// Starts a background STA thread that installs a WinForms synchronization context and
			// runs queued actions one at a time, in order; being a background thread, it does not
			// keep the test process alive.
			BlockingCollection<Action> actions = new BlockingCollection<Action>();
			Thread thread = new Thread(() =>
			{
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
				foreach (Action action in actions.GetConsumingEnumerable())
				{
					action();
				}
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return actions;
		}

		/// <summary>
		/// Blocks the caller until the action has run on the UI thread; an exception there, a
		/// failed assertion included, is caught so that done is still set, and is then rethrown
		/// here wrapped.
		/// </summary>
		public static void Run(Action action)
		{
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				s_uiThread.Add(() =>
				{
					try
					{
						action();
					}
					catch (Exception ex)
					{
						error = ex;
					}
					done.Set();
				});
				done.Wait();
			}
			if (error != null)
			{
				throw new Exception("UI thread failed", error);
			}
		}

		public static Ui Load(string port, string file, string password = null, int delay = 0, bool cancel = false)
		{
			Ui ui = new Ui();
			Run(() =>
			{
				frmMain form = new frmMain();
				form.Show();
				Field<ComboBox>(form, "cboPorts").Text = port;
				Field<TextBox>(form, "txtFirmware").Text = file;
				Field<NumericUpDown>(form, "nudInterPacketDelays").Value = delay;
				Button load = Field<Button>(form, "btnLoad");
				BackgroundWorker worker = Field<BackgroundWorker>(form, "bgwLoad");
				ToolStripStatusLabel status = Field<ToolStripStatusLabel>(form, "slStatus");

				// Each dialog is handled once, though the timer sees it on every tick until it
				// closes.
				HashSet<Form> answered = new HashSet<Form>();
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
				// Every 100 ms the timer cancels when asked and the load is running, then answers
				// each new visible dialog other than the main form.
				timer.Tick += delegate
				{
					if (cancel && "Cancel" == load.Text && "Loading Firmware..." == status.Text)
					{
						load.PerformClick();
						load.PerformClick(); // Load again before the load has ended
					}
					foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
					{
						if (dialog == form || !dialog.IsHandleCreated || !dialog.Visible || !answered.Add(dialog))
						{
							continue;
						}
						if (dialog is frmLogin)
						{
							// Deferred with BeginInvoke, so the click runs after this tick handler
							// returns; a null password presses Cancel instead of OK.
							dialog.BeginInvoke((MethodInvoker)delegate
							{
								Field<TextBox>(dialog, "txtPassword").Text = password;
								Field<Button>(dialog, null == password ? "btnCancel" : "btnOK").PerformClick();
							});
						}
						else if ("MessageBoxForm" == dialog.GetType().Name)
						{
							// Recorded as caption, colon, then text, before the box is closed.
							ui.Dialogs.Add(dialog.Text + ": " + Field<string>(dialog, "msgbox_text"));
							dialog.BeginInvoke((MethodInvoker)dialog.Close);
						}
					}
				};
				timer.Start();

				load.PerformClick();
				// The wait gives up after two minutes, and the failed assertion reaches the test
				// through Run.
				DateTime deadline = DateTime.Now.AddMinutes(2);
				// Waits until the worker has stopped and the button reads Load again; DoEvents
				// pumps this thread's messages so that timer ticks and posted callbacks run
				// meanwhile.
				while (worker.IsBusy || "Load" != load.Text)
				{
					Assert.True(DateTime.Now < deadline, "Load did not end: " + status.Text);
					Application.DoEvents();
					Thread.Sleep(10);
				}
				timer.Stop();
				ui.Status = status.Text;
				form.Close();
			});
			return ui;
		}
	}

	/// <summary>
	/// stubs/modem.py on a fresh link, with a folder for the files of one test.
	/// </summary>
	class Modem : IDisposable
	{
		/// <summary>
		/// Unique per instance, so the port, image and test files of different tests never meet.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "atfw-" + Guid.NewGuid().ToString("N"));
		readonly Process m_process;

		public Modem(string options)
		{
			Directory.CreateDirectory(Folder);
			string stubs = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries' folder until a folder holding stubs/modem.py is
			// found.
			while (!File.Exists(Path.Combine(stubs, "stubs", "modem.py")))
			{
				stubs = Path.GetDirectoryName(stubs);
			}
			string script = Path.Combine(stubs, "stubs", "modem.py");
			// The stub gets the script path, the port path, --out with the image path, then the
			// test's options.
			m_process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --out \"{2}\" {3}", script, Port, Image, options)) { UseShellExecute = false });
			// Waits up to about ten seconds (100 tries of 100 ms) for the stub to create the port;
			// the test goes on even if the port never appears.
			for (int i = 0; i < 100 && !File.Exists(Port); i++)
			{
				Thread.Sleep(100);
			}
		}

		public string Port { get { return Path.Combine(Folder, "ttyMODEM"); } }
		public string Image { get { return Path.Combine(Folder, "image.out"); } }

		public string Write(string name, byte[] content)
		{
			string path = Path.Combine(Folder, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		/// <summary>
		/// Kills the stub and waits for it to exit before deleting the folder and everything in it.
		/// </summary>
		public void Dispose()
		{
			m_process.Kill();
			m_process.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}
}
