/*
 * Drives Form1 end to end through its controls and reads the results back from Config.xml. Each
 * test writes a config, runs the form on its own STA thread through WithForm, looks controls up by
 * name, and reads private fields through reflection. Download tests point the form at FeedServer,
 * a local HttpListener that serves byte arrays by path and can hold one file halfway through to
 * test stopping. The tests share one config file and the static CheckForIllegalCrossThreadCalls
 * switch, so they must run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using PodBot;
using Xunit;

// The tests share ConfigSettings.ConfigFilePath and the one Config.xml beside the test exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PodBot.Tests
{
	public class FormTests
	{
		/// <summary>
		/// ConfigSettingsTests writes to this same file.
		/// </summary>
		internal static readonly string ConfigPath = Path.Combine(Application.StartupPath, "Config.xml");

		// Writes Config.xml beside the test exe, where Form1 looks for it.
		static void WriteConfig(string localPath, int pubDays, params string[] feeds)
		{
			// Values are inserted as given, so they must not contain XML markup characters. A
			// pubDays of -1 is written literally as "-1".
			File.WriteAllText(ConfigPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><RSSBot><LocalPath>" + localPath
				+ "</LocalPath><PubDays>" + pubDays + "</PubDays><RSSFeeds>"
				+ string.Concat(feeds.Select(f => "<FeedUrl>" + f + "</FeedUrl>")) + "</RSSFeeds></RSSBot>");
		}

		static XmlDocument ReadConfig()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(ConfigPath);
			return doc;
		}

		static string[] SavedFeeds()
		{
			// Returns the FeedUrl texts in document order, so the assertions check both which
			// feeds were saved and their order.
			return ReadConfig().SelectNodes("/RSSBot/RSSFeeds/FeedUrl").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}

		static string[] ListedFeeds(Form1 form)
		{
			// Controls[name] finds only direct children of the form, and only top-level tree nodes
			// are read.
			return ((TreeView)form.Controls["_viewFeedUrls"]).Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
		}

		static void Click(Form1 form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		static object Field(Form1 form, string name)
		{
			// GetField returns null for an unknown name, so a renamed field fails here with a
			// NullReferenceException.
			return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		// Runs the form's messages until done holds or giveUp passes.
		static void PumpUntil(Func<bool> done, DateTime giveUp)
		{
			// DoEvents lets this thread handle posted work and timer ticks while the test waits.
			// When time runs out the loop just stops, so callers assert afterwards.
			while (!done() && DateTime.Now < giveUp)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		// Each test gets a thread and a message queue of its own, as the program's Main has,
		// so that a quit posted by Application.Exit ends no other test's dialog.
		static void WithForm(Action<Form1> test)
		{
			// The lambda captures this variable, which carries an exception from the form's thread
			// back to the test thread.
			Exception error = null;
			// The download thread must leave the form's controls to the form's own thread.
			Control.CheckForIllegalCrossThreadCalls = true;
			Thread ui = new Thread(() =>
			{
				try
				{
					using (Form1 form = new Form1())
					{
						form.Show();
						test(form);
					}
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			// Windows Forms expects its UI thread to be in a single-threaded apartment.
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			// Waits at most 60 s. When time runs out, Join returns false and the thread is left
			// running.
			bool finished = ui.Join(60000);
			// Mono finalizes the tray icon on another thread at exit: the check ends with the form.
			Control.CheckForIllegalCrossThreadCalls = false;
			Assert.True(finished, "the form's thread did not finish");
			if (error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		// Answers the AddFeed dialog once it is open: types the address and chooses OK or Cancel.
		static void AnswerAddFeed(Form1 form, string address, string button)
		{
			// A Forms timer ticks on this thread inside whatever message loop is running, so it
			// can answer the dialog while the click below is still blocked on it.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += (s, e) =>
			{
				AddFeed dialog = Application.OpenForms.OfType<AddFeed>().FirstOrDefault();
				// Ticks that come before the dialog is shown do nothing.
				if (dialog == null || !dialog.Visible)
					return;
				// Stopping first keeps a later tick from answering a dialog a second time.
				timer.Stop();
				dialog.Controls["_txtNewFeed"].Text = address;
				((Button)dialog.Controls[button]).PerformClick();
			};
			timer.Start();
			Click(form, "btnAddFeed");
			// Click returns only after the dialog has closed, so the timer is no longer needed.
			timer.Dispose();
		}

		[Fact]
		public void StartListsFeedsFolderAndDays()
		{
			WriteConfig("/tmp/pods", 5, "one.test/rss", "two.test/rss");
			WithForm(form =>
			{
				Assert.Equal(new[] { "one.test/rss", "two.test/rss" }, ListedFeeds(form));
				Assert.Equal("/tmp/pods", form.Controls["_txtLocalFilePath"].Text);
				// A stored PubDays of 5 turns the age limit on.
				Assert.True(((CheckBox)form.Controls["chkPubDate"]).Checked);
				Assert.Equal("5", form.Controls["txtDays"].Text);
			});
		}

		[Fact]
		public void AddFeedListsAndSavesTheAddressWithoutHttp()
		{
			WriteConfig("", -1, "one.test/rss");
			WithForm(form =>
			{
				AnswerAddFeed(form, "http://new.test/rss", "_btnOK");
				Assert.Equal(new[] { "one.test/rss", "new.test/rss" }, ListedFeeds(form));
				Assert.Equal(new[] { "one.test/rss", "new.test/rss" }, SavedFeeds());
			});
		}

		[Fact]
		public void AddFeedCancelledOrEmptyAddsNothing()
		{
			WriteConfig("", -1, "one.test/rss");
			WithForm(form =>
			{
				AnswerAddFeed(form, "new.test/rss", "_btnCancel");
				// An empty address confirmed with OK adds nothing, just like Cancel.
				AnswerAddFeed(form, "", "_btnOK");
				Assert.Equal(new[] { "one.test/rss" }, ListedFeeds(form));
				Assert.Equal(new[] { "one.test/rss" }, SavedFeeds());
			});
		}

		[Fact]
		public void DeleteFeedRemovesTheCheckedFeeds()
		{
			WriteConfig("", -1, "one.test/rss", "two.test/rss", "three.test/rss");
			WithForm(form =>
			{
				TreeView feeds = (TreeView)form.Controls["_viewFeedUrls"];
				// Checking nodes 0 and 2 leaves only the middle feed in both the tree and the
				// file.
				feeds.Nodes[0].Checked = true;
				feeds.Nodes[2].Checked = true;
				Click(form, "btnDeleteFeed");
				Assert.Equal(new[] { "two.test/rss" }, ListedFeeds(form));
				Assert.Equal(new[] { "two.test/rss" }, SavedFeeds());
			});
		}

		[Fact]
		public void ExitSavesFolderAndDays()
		{
			WriteConfig("", -1);
			WithForm(form =>
			{
				form.Controls["_txtLocalFilePath"].Text = "/tmp/saved";
				((CheckBox)form.Controls["chkPubDate"]).Checked = true;
				form.Controls["txtDays"].Text = "12";
				// _btnCancel is the form's exit path, and it saves the folder and days before
				// WithForm returns.
				Click(form, "_btnCancel");
			});
			XmlDocument saved = ReadConfig();
			Assert.Equal("/tmp/saved", saved.SelectSingleNode("/RSSBot/LocalPath").InnerText);
			Assert.Equal("12", saved.SelectSingleNode("/RSSBot/PubDays").InnerText);

			WithForm(form =>
			{
				((CheckBox)form.Controls["chkPubDate"]).Checked = false;
				Click(form, "_btnCancel");
			});
			Assert.Equal("-1", ReadConfig().SelectSingleNode("/RSSBot/PubDays").InnerText);

			// The key filter lets one '.' in; what is not a whole number means no age limit.
			WithForm(form =>
			{
				((CheckBox)form.Controls["chkPubDate"]).Checked = true;
				// "5." passes the key filter but is not a whole number, so -1 is saved.
				form.Controls["txtDays"].Text = "5.";
				Click(form, "_btnCancel");
			});
			Assert.Equal("-1", ReadConfig().SelectSingleNode("/RSSBot/PubDays").InnerText);
		}

		[Fact]
		public void AgeLimitBoxFollowsItsCheckBoxAndTakesDigitsOnly()
		{
			WriteConfig("", -1);
			WithForm(form =>
			{
				CheckBox limit = (CheckBox)form.Controls["chkPubDate"];
				Control days = form.Controls["txtDays"];
				Assert.False(days.Enabled);
				limit.Checked = true;
				Assert.True(days.Enabled);
				limit.Checked = false;
				Assert.False(days.Enabled);

				// Invoking OnKeyPress by reflection runs the KeyPress handlers without a keyboard.
				// Handled = true means the key was rejected.
				MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
				Func<char, bool> stopped = key =>
				{
					KeyPressEventArgs press = new KeyPressEventArgs(key);
					onKeyPress.Invoke(days, new object[] { press });
					return press.Handled;
				};
				Assert.False(stopped('7'));
				// (char)8 is backspace, which must still be accepted.
				Assert.False(stopped((char)8));
				Assert.True(stopped('a'));
			});
		}

		[Fact]
		public void TrayShowBringsTheFormBack()
		{
			WriteConfig("", -1);
			WithForm(form =>
			{
				NotifyIcon tray = (NotifyIcon)Field(form, "notifyIcon1");
				// As in the tray: the form hidden, the icon showing.
				form.Hide();
				tray.Visible = true;

				((MenuItem)Field(form, "menuItem2")).PerformClick();
				Assert.True(form.Visible);
				Assert.True(form.ShowInTaskbar);
				Assert.False(tray.Visible);
			});
		}

		[Fact]
		public void DownloadSavesRecentEnclosuresOnly()
		{
			// A fresh folder per run keeps files from earlier runs out of the checks.
			string folder = Path.Combine(Path.GetTempPath(), "podbot-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// This existing file must survive, even though the server offers different content
			// under the same name.
			File.WriteAllText(Path.Combine(folder, "kept.mp3"), "already here");
			// Distinct byte patterns make any mix-up between files fail the content checks.
			byte[] first = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
			byte[] second = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
			byte[] query = Enumerable.Range(0, 5000).Select(i => (byte)(i * 3)).ToArray();

			using (FeedServer server = new FeedServer())
			{
				// Builds an RSS item dated daysOld days ago in UTC. length is an object so it can
				// be a number, an empty string or a value beyond int range.
				Func<string, int, object, string> item = (file, daysOld, length) =>
					"<item><title>" + file + "</title><pubDate>" + DateTime.UtcNow.AddDays(-daysOld).ToString("ddd, dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
					+ " +0000</pubDate><enclosure url=\"" + server.Url + file + "\" length=\"" + length + "\" type=\"audio/mpeg\"/></item>";
				// Feed items cover an existing file, a query string with empty length, a length of
				// 3000000000 (above int.MaxValue, 2147483647), two recent files, and a 30-day-old
				// file past the 7-day limit.
				server.Files["feed.xml"] = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Test</title>"
					+ item("kept.mp3", 1, 5) + item("query.mp3?id=1", 1, "") + item("long.mp3", 1, "3000000000") + item("first.mp3", 1, first.Length) + item("second.mp3", 2, second.Length)
					+ item("old.mp3", 30, 5) + "</channel></rss>");
				server.Files["kept.mp3"] = Encoding.UTF8.GetBytes("fresh");
				// The server matches on AbsolutePath, which leaves out "?id=1", and the file is
				// saved as query.mp3.
				server.Files["query.mp3"] = query;
				server.Files["long.mp3"] = second;
				server.Files["first.mp3"] = first;
				server.Files["second.mp3"] = second;
				server.Files["old.mp3"] = Encoding.UTF8.GetBytes("stale");

				WriteConfig(folder, 7, server.Url.Replace("http://", "") + "feed.xml");
				WithForm(form =>
				{
					((TreeView)form.Controls["_viewFeedUrls"]).Nodes[0].Checked = true;
					Click(form, "_btnProcess");
					DateTime giveUp = DateTime.Now.AddSeconds(30);
					// The button text goes back to "Download" when the run ends.
					PumpUntil(() => form.Controls["_btnProcess"].Text == "Download", giveUp);
					Assert.Equal("Download", form.Controls["_btnProcess"].Text);
					// Maximum is left at second.mp3's 9000 bytes, the last enclosure within the
					// age limit.
					Assert.Equal(second.Length, ((ProgressBar)form.Controls["progressBar"]).Maximum);
				});
			}
			Assert.Equal(first, File.ReadAllBytes(Path.Combine(folder, "first.mp3")));
			Assert.Equal(second, File.ReadAllBytes(Path.Combine(folder, "second.mp3")));
			Assert.Equal(query, File.ReadAllBytes(Path.Combine(folder, "query.mp3")));
			Assert.Equal(second, File.ReadAllBytes(Path.Combine(folder, "long.mp3")));
			Assert.Equal("already here", File.ReadAllText(Path.Combine(folder, "kept.mp3")));
			// At 30 days old, this item falls outside the 7-day limit.
			Assert.False(File.Exists(Path.Combine(folder, "old.mp3")));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void StopRemovesTheFileItWasDownloading()
		{
			string folder = Path.Combine(Path.GetTempPath(), "podbot-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string part = Path.Combine(folder, "part.mp3");
			using (FeedServer server = new FeedServer())
			{
				server.Files["feed.xml"] = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><item><enclosure url=\""
					+ server.Url + "part.mp3\" length=\"20000\" type=\"audio/mpeg\"/></item></channel></rss>");
				server.Files["part.mp3"] = new byte[20000];
				// The server sends 10000 of the 20000 bytes and then waits, so the download is
				// still running when stopped.
				server.Held = "part.mp3";
				WriteConfig(folder, -1, server.Url.Replace("http://", "") + "feed.xml");
				WithForm(form =>
				{
					((TreeView)form.Controls["_viewFeedUrls"]).Nodes[0].Checked = true;
					Click(form, "_btnProcess");
					DateTime giveUp = DateTime.Now.AddSeconds(30);
					PumpUntil(() => File.Exists(part), giveUp);
					// A second click on the same button stops the running download.
					Click(form, "_btnProcess");
					Thread download = (Thread)Field(form, "downloadThread");
					// Waits for the download thread to end, so the check below sees its cleanup.
					PumpUntil(() => !download.IsAlive, giveUp);
					Assert.False(download.IsAlive);
				});
			}
			Assert.False(File.Exists(part));
			Directory.Delete(folder, true);
		}

		// Serves Files by name over HTTP on 127.0.0.1, at a port that was free.
		class FeedServer : IDisposable
		{
			/// <summary>
			/// Keys are request paths without the leading slash.
			/// </summary>
			public readonly System.Collections.Generic.Dictionary<string, byte[]> Files = new System.Collections.Generic.Dictionary<string, byte[]>();
			public readonly string Url;
			// The file named Held sends its first half, then the rest once the server is disposed.
			public string Held;
			readonly ManualResetEvent disposed = new ManualResetEvent(false);
			readonly HttpListener listener = new HttpListener();

			public FeedServer()
			{
				// Port 0 lets the OS pick a free port. The probe is closed so HttpListener can
				// bind it.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
				probe.Stop();
				// HttpListener prefixes must end in "/".
				listener.Prefixes.Add(Url);
				listener.Start();
				// A background thread does not keep the test process alive.
				new Thread(Serve) { IsBackground = true }.Start();
			}

			void Serve()
			{
				try
				{
					while (true)
					{
						// GetContext blocks, and it throws once the listener is stopped, which
						// ends the loop through the catch.
						HttpListenerContext context = listener.GetContext();
						byte[] body;
						string name = context.Request.Url.AbsolutePath.TrimStart('/');
						if (Files.TryGetValue(name, out body))
						{
							// For the held file, half is 20000 / 2 = 10000. For every other file
							// it is 0, so the whole body goes out in a single write.
							int half = name == Held ? body.Length / 2 : 0;
							if (half > 0)
							{
								context.Response.OutputStream.Write(body, 0, half);
								context.Response.OutputStream.Flush();
								// Requests are served one at a time on this thread, so any other
								// request waits too while this one is held.
								disposed.WaitOne();
							}
							context.Response.OutputStream.Write(body, half, body.Length - half);
						}
						else
							context.Response.StatusCode = 404;
						context.Response.Close();
					}
				}
				catch (Exception)
				{
					// the listener was stopped
				}
			}

			public void Dispose()
			{
				// Setting the event before stopping releases a held response, so Serve can finish
				// it and then see the stopped listener.
				disposed.Set();
				listener.Stop();
			}
		}
	}
}
