/*
 * Runs a tray window that keeps a list of feed addresses. On Download it starts a background
 * thread that reads each checked feed as RSS, walks the elements of every item and saves each
 * enclosure into the chosen folder, skipping any whose file already exists there. ConfigSettings
 * holds the settings: feeds are read in the constructor before Load fills the tree, and the folder
 * and day limit are written when a download starts and when the Exit button is clicked. The worker
 * updates controls through Invoke and BeginInvoke. The Download button also serves as Stop, which
 * aborts the thread, and downloadRunning tells the button which of the two it is.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

namespace PodBot
{
	/// <summary>
	/// The main window, which also owns the tray icon and its menu; these bring the window back
	/// after minimizing has hidden it.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button _btnProcess;
		private System.Windows.Forms.Button _btnCancel;
		private System.Windows.Forms.TextBox _txtLocalFilePath;
		private System.Windows.Forms.TextBox _txtProgressBar;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button _btnBrowse;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Label lblLocalFilePath;
		private System.Windows.Forms.Label lblProgressBar;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.Button btnAddFeed;
		private System.Windows.Forms.Button btnDeleteFeed;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
		private TreeView _viewFeedUrls;
		private Label label1;
		private CheckBox chkPubDate;
		private Label label2;
		private TextBox txtDays;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		/// <summary>
		/// Worker started by each Download click; a Stop click aborts the thread held here.
		/// </summary>
		private Thread downloadThread;
		/// <summary>
		/// True from a Download click until the worker finishes or Stop is clicked; it is only ever
		/// set on the form's thread.
		/// </summary>
		private bool downloadRunning = false;
		/// <summary>
		/// Feeds read from Config.xml in the constructor; Form1_Load needs it filled first, and
		/// adding or deleting feeds does not update it.
		/// </summary>
		private SettingsInfo[] _rssfeeds = null;
		/// <summary>
		/// Path of the enclosure being written; it is a field so the worker's catch can delete a
		/// partly written file at this path.
		/// </summary>
		private string localfilepath = null;

		public Form1()
		{
			// InitializeComponent creates the controls first; ReadFeeds then fills _rssfeeds
			// before Load uses it.
			InitializeComponent();			
			ReadFeeds();
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this._btnProcess = new System.Windows.Forms.Button();
			this._btnCancel = new System.Windows.Forms.Button();
			this.lblLocalFilePath = new System.Windows.Forms.Label();
			this._txtLocalFilePath = new System.Windows.Forms.TextBox();
			this.lblProgressBar = new System.Windows.Forms.Label();
			this._txtProgressBar = new System.Windows.Forms.TextBox();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this._btnBrowse = new System.Windows.Forms.Button();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.btnAddFeed = new System.Windows.Forms.Button();
			this.btnDeleteFeed = new System.Windows.Forms.Button();
			this._viewFeedUrls = new System.Windows.Forms.TreeView();
			this.label1 = new System.Windows.Forms.Label();
			this.chkPubDate = new System.Windows.Forms.CheckBox();
			this.txtDays = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _btnProcess
			// 
			this._btnProcess.BackColor = System.Drawing.SystemColors.Control;
			this._btnProcess.ForeColor = System.Drawing.Color.Blue;
			this._btnProcess.Location = new System.Drawing.Point(143, 176);
			this._btnProcess.Name = "_btnProcess";
			this._btnProcess.TabIndex = 7;
			this._btnProcess.Text = "Download";
			this._btnProcess.Click += new System.EventHandler(this._btnProcess_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.BackColor = System.Drawing.SystemColors.Control;
			this._btnCancel.ForeColor = System.Drawing.Color.Blue;
			this._btnCancel.Location = new System.Drawing.Point(150, 360);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.TabIndex = 8;
			this._btnCancel.Text = "&Exit";
			this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
			// 
			// lblLocalFilePath
			// 
			this.lblLocalFilePath.BackColor = System.Drawing.Color.Transparent;
			this.lblLocalFilePath.ForeColor = System.Drawing.Color.Blue;
			this.lblLocalFilePath.Location = new System.Drawing.Point(16, 208);
			this.lblLocalFilePath.Name = "lblLocalFilePath";
			this.lblLocalFilePath.Size = new System.Drawing.Size(120, 16);
			this.lblLocalFilePath.TabIndex = 3;
			this.lblLocalFilePath.Text = "Save Podcasts To:";
			this.lblLocalFilePath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _txtLocalFilePath
			// 
			this._txtLocalFilePath.Location = new System.Drawing.Point(16, 224);
			this._txtLocalFilePath.Name = "_txtLocalFilePath";
			this._txtLocalFilePath.Size = new System.Drawing.Size(304, 20);
			this._txtLocalFilePath.TabIndex = 4;
			this._txtLocalFilePath.Text = "";
			// 
			// lblProgressBar
			// 
			this.lblProgressBar.BackColor = System.Drawing.Color.Transparent;
			this.lblProgressBar.ForeColor = System.Drawing.Color.Blue;
			this.lblProgressBar.Location = new System.Drawing.Point(16, 288);
			this.lblProgressBar.Name = "lblProgressBar";
			this.lblProgressBar.Size = new System.Drawing.Size(112, 16);
			this.lblProgressBar.TabIndex = 5;
			this.lblProgressBar.Text = "Download Progress";
			this.lblProgressBar.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// _txtProgressBar
			// 
			this._txtProgressBar.Enabled = false;
			this._txtProgressBar.Location = new System.Drawing.Point(16, 304);
			this._txtProgressBar.Name = "_txtProgressBar";
			this._txtProgressBar.Size = new System.Drawing.Size(328, 20);
			this._txtProgressBar.TabIndex = 9;
			this._txtProgressBar.Text = "";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(16, 328);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(328, 20);
			this.progressBar.TabIndex = 10;
			// 
			// _btnBrowse
			// 
			this._btnBrowse.ForeColor = System.Drawing.Color.Blue;
			this._btnBrowse.Location = new System.Drawing.Point(320, 224);
			this._btnBrowse.Name = "_btnBrowse";
			this._btnBrowse.Size = new System.Drawing.Size(24, 20);
			this._btnBrowse.TabIndex = 11;
			this._btnBrowse.Text = "...";
			this._btnBrowse.Click += new System.EventHandler(this._btnBrowse_Click);
			// 
			// folderBrowserDialog1
			// 
			this.folderBrowserDialog1.HelpRequest += new System.EventHandler(this.folderBrowserDialog1_HelpRequest);
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.contextMenu1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "Pod Bot";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDown);
			this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItem1,
																						 this.menuItem4,
																						 this.menuItem2,
																						 this.menuItem5,
																						 this.menuItem3});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "Download";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.Text = "-";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 2;
			this.menuItem2.Text = "Show";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 3;
			this.menuItem5.Text = "-";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 4;
			this.menuItem3.Text = "Exit";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// btnAddFeed
			// 
			this.btnAddFeed.BackColor = System.Drawing.SystemColors.Control;
			this.btnAddFeed.ForeColor = System.Drawing.Color.Blue;
			this.btnAddFeed.Location = new System.Drawing.Point(16, 176);
			this.btnAddFeed.Name = "btnAddFeed";
			this.btnAddFeed.TabIndex = 13;
			this.btnAddFeed.Text = "Add Feed";
			this.btnAddFeed.Click += new System.EventHandler(this.btnAddFeed_Click);
			// 
			// btnDeleteFeed
			// 
			this.btnDeleteFeed.BackColor = System.Drawing.SystemColors.Control;
			this.btnDeleteFeed.ForeColor = System.Drawing.Color.Blue;
			this.btnDeleteFeed.Location = new System.Drawing.Point(269, 176);
			this.btnDeleteFeed.Name = "btnDeleteFeed";
			this.btnDeleteFeed.TabIndex = 14;
			this.btnDeleteFeed.Text = "Delete Feed";
			this.btnDeleteFeed.Click += new System.EventHandler(this.btnDeleteFeed_Click);
			// 
			// _viewFeedUrls
			// 
			this._viewFeedUrls.CheckBoxes = true;
			this._viewFeedUrls.ImageIndex = -1;
			this._viewFeedUrls.Indent = 15;
			this._viewFeedUrls.Location = new System.Drawing.Point(16, 24);
			this._viewFeedUrls.Name = "_viewFeedUrls";
			this._viewFeedUrls.SelectedImageIndex = -1;
			this._viewFeedUrls.ShowLines = false;
			this._viewFeedUrls.ShowPlusMinus = false;
			this._viewFeedUrls.ShowRootLines = false;
			this._viewFeedUrls.Size = new System.Drawing.Size(328, 144);
			this._viewFeedUrls.TabIndex = 15;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 16);
			this.label1.TabIndex = 16;
			this.label1.Text = "Saved Podcasts:";
			// 
			// chkPubDate
			// 
			this.chkPubDate.Location = new System.Drawing.Point(16, 256);
			this.chkPubDate.Name = "chkPubDate";
			this.chkPubDate.Size = new System.Drawing.Size(200, 20);
			this.chkPubDate.TabIndex = 17;
			this.chkPubDate.Text = "No Podcast Downloads More Than";
			this.chkPubDate.CheckedChanged += new System.EventHandler(this.chkPubDate_CheckedChanged);
			// 
			// txtDays
			// 
			this.txtDays.Location = new System.Drawing.Point(208, 256);
			this.txtDays.MaxLength = 2;
			this.txtDays.Name = "txtDays";
			this.txtDays.Size = new System.Drawing.Size(24, 20);
			this.txtDays.TabIndex = 18;
			this.txtDays.Text = "";
			this.txtDays.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtDays_KeyPress);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(232, 256);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 20);
			this.label2.TabIndex = 19;
			this.label2.Text = "Days Old (PubDate)";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.LightSteelBlue;
			this.ClientSize = new System.Drawing.Size(366, 396);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtDays);
			this.Controls.Add(this._txtProgressBar);
			this.Controls.Add(this._txtLocalFilePath);
			this.Controls.Add(this.chkPubDate);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._viewFeedUrls);
			this.Controls.Add(this.btnDeleteFeed);
			this.Controls.Add(this.btnAddFeed);
			this.Controls.Add(this._btnBrowse);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.lblProgressBar);
			this.Controls.Add(this.lblLocalFilePath);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._btnProcess);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.Text = "Pod Bot";
			this.Resize += new System.EventHandler(this.WebBot_Resize);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
        #endregion

		[STAThread]
		static void Main() 
		{			
			Process currentproc = Process.GetCurrentProcess();

			// The list includes this process, so a count above one means another copy with the
			// same process name is running, and this one shows a message and quits before any
			// window opens.
			Process[] similarprocs = Process.GetProcessesByName(currentproc.ProcessName);

			if (similarprocs.Length>1)
			{
				MessageBox.Show(currentproc.ProcessName + " is already running",
					currentproc.ProcessName,
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error); 
				return;
			}

			Application.Run(new Form1());  
		}

		private void _btnProcess_Click(object sender, System.EventArgs e)
		{    
			//code to start a thread to run the thread of code that processes the feeds
			if (downloadRunning == true)
			{
				// Stop path: Abort raises ThreadAbortException in the worker, and the worker's
				// catch removes any file it was writing. The worker's own completion step is
				// skipped on abort, so the controls are reset here instead.
				downloadThread.Abort();
				downloadRunning = false;
				_txtProgressBar.Text = "Download Completed!";
				EnableDisableControls(true);
				this.progressBar.Invalidate();
				this.notifyIcon1.Text = "RSSBot";
				this._btnProcess.Text = "Download";
			}
			else
			{
				downloadThread = new System.Threading.Thread(new ThreadStart(this.downloadPodcasts));
				// A background thread ends with the program, as when Exit is chosen from the tray.
				downloadThread.IsBackground = true;
				downloadRunning = true;
				EnableDisableControls(false);
				_btnProcess.Text = "Stop";				
				downloadThread.Start();
			}
		}

		private void downloadPodcasts()
		{
			// get a reference to the feed url
			System.IO.Stream stream = null;
			System.IO.FileStream fs = null;
			System.Net.WebResponse response = null;
			System.Net.WebResponse enclos = null;

			string enclosFilePath = null;
			string localfilename = null;
			int iNumOfDays = -1;
			
			// This thread reads and sets the form's controls only through Invoke, on the form's
			// own thread.
			this.Invoke((MethodInvoker)delegate
			{
				// A value of -1 means no age limit; it stays -1 when the box is unchecked or
				// empty.
				if (this.chkPubDate.Checked == true && this.txtDays.Text.Length > 0)
				{
					// MaxLength limits txtDays to two characters. Text that is not a whole number,
					// such as "5.", means no age limit.
					if (int.TryParse(this.txtDays.Text, out iNumOfDays) == false)
					{
						iNumOfDays = -1;
					}
				}
				ConfigSettings.WriteSettings(this._txtLocalFilePath.Text, iNumOfDays);
			});

			try
			{
				foreach (TreeNode node in this._viewFeedUrls.Nodes)
				{
					try
					{
						this.Invoke(new MethodInvoker(this.Refresh));
						// determine if the url is checked
						if (node.Checked == true) 
						{                               
							string feedURL = node.Text;								

							// determine if the url has http or https on it
							if (feedURL.StartsWith("http://")==false && feedURL.StartsWith("https://")==false)
							{
								feedURL = feedURL.Insert(0, "http://");
							}

							WebRequest req = WebRequest.Create (feedURL); 
							if (req != null)
							{						
								response = req.GetResponse();

								if (response != null)
								{
									stream = response.GetResponseStream();
									XmlTextReader xtr = new XmlTextReader( stream );
									// No external DTD or entity is fetched while the feed is
									// parsed.
									xtr.XmlResolver = null;

									XPathDocument doc = new XPathDocument( xtr );
									XPathNavigator nav = doc.CreateNavigator();
									// Only items under an rss root's channel are read; a feed with
									// another shape yields no items and nothing is downloaded.
									XPathNodeIterator iterator = nav.Select( "/rss/channel/item" );
									while ( iterator.MoveNext() )
									{
										// Every element below the item is visited in document
										// order; only the names pubDate and enclosure are acted
										// on, compared without case.
										XPathNodeIterator iterator2 = iterator.Current.SelectDescendants (XPathNodeType.Element,false);
										while (iterator2.MoveNext())
										{
											string nodeName = iterator2.Current.Name;	
											this.BeginInvoke((MethodInvoker)delegate { this._txtProgressBar.Text = "Processing " + feedURL; });
											Uri enclosUri = null;
											string pubDate = null;
											if (nodeName.ToLower() == "pubdate")
											{
												pubDate = iterator2.Current.Value;
												//mod  pubdate value to parse into a datetime
												int x = pubDate.LastIndexOf("+");
												if (x < 0)
												{
													x = pubDate.LastIndexOf("-");
												}
												if (x>=0)
												{
													pubDate = pubDate.Remove(x,5);		
												}
												// DateTime.Parse throws on text it cannot read; the
												// exception ends this whole feed at the outer catch,
												// and the next feed is tried.
												DateTime localpubDate = DateTime.Parse(pubDate);
												// With a limit of 7, the cutoff is today's midnight
												// minus 7 days. An older pubDate breaks out of this
												// item's element walk, so later elements of the
												// item, such as its enclosure, are not read; the
												// next item is read as usual.
												if (iNumOfDays >= 0)
												{
													DateTime dtToday = DateTime.Today;
													System.TimeSpan ts = new System.TimeSpan(iNumOfDays,0,0,0);
													DateTime dtMinDate = dtToday.Subtract(ts);
													if (dtMinDate > localpubDate) 
													{
														break;
													}
												}												
											} 
											if (nodeName.ToLower() == "enclosure")
											{
												try
												{
													// An enclosure with no readable url attribute is
													// passed over, and the walk moves on to the next
													// element.
													enclosUri = new Uri( iterator2.Current.GetAttribute("url",iterator.Current.NamespaceURI ));
												}
												catch
												{
													continue;
												}

												string length = iterator2.Current.GetAttribute("length", iterator2.Current.NamespaceURI);												
												// A missing or unreadable length reads as 0.
												long filelength;
												long.TryParse(length, out filelength);
												
												// The path leaves out a query string.
												enclosFilePath = enclosUri.AbsolutePath;

												// Cleared so that a failure before the file is
												// opened, or one for a file that already exists,
												// deletes nothing.
												fs = null;																														

												// The local name is the last segment of the url
												// path, so two enclosures with the same file name
												// map to one local file, and the second counts as
												// already downloaded.
												localfilename = System.IO.Path.GetFileName(enclosFilePath);
												localfilepath = null;

												this.Invoke((MethodInvoker)delegate
												{
													// An empty folder box saves to the root of C:.
													if (this._txtLocalFilePath.Text.Length <= 0)
													{
														localfilepath = "C:\\" + localfilename;
													}
													else
													{
														localfilepath = this._txtLocalFilePath.Text + "\\" + localfilename;
													}
												});

												// An existing file of that name is never fetched
												// again; this keeps repeated runs from downloading
												// the same enclosure twice.
												System.IO.FileInfo fileInfo = new System.IO.FileInfo(localfilepath);

												// determine if the file already exists
												if (fileInfo.Exists == false)
												{                                    

													WebRequest enclosReq = WebRequest.Create( enclosUri );

													// The user agent is set only for plain http urls,
													// and the cast relies on the request being an
													// HttpWebRequest.
													if (enclosUri.Scheme == Uri.UriSchemeHttp) 
													{
														((HttpWebRequest)enclosReq).UserAgent = "RssBot Enclosure";
													}

													enclos                          = enclosReq.GetResponse();
													System.IO.BinaryReader enclosBinaryReader    = new System.IO.BinaryReader(enclos.GetResponseStream());

													// This point is reached only when the file is
													// absent, so OpenOrCreate always makes a new file
													// here.
													fs = new System.IO.FileStream(localfilepath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
													System.IO.BinaryWriter bwFileWriter = new System.IO.BinaryWriter(fs);
																												
													byte[] readBuffer = null;

													this.Invoke((MethodInvoker)delegate
													{
														this.progressBar.Value = 0;
														this.progressBar.Minimum = 0;
														// One step per 4096-byte chunk read below, against
														// the enclosure's length, so the bar fills with the file.
														this.progressBar.Step = 4096;
														// Maximum is the declared length, capped at
														// int.MaxValue because the bar holds an int. For a
														// 10000-byte file, reads of 4096, 4096 and 1808
														// bytes give three steps, and the last is clamped to
														// 10000. A length of 0 leaves Maximum at 0, so the
														// bar does not move.
														this.progressBar.Maximum = (int)Math.Min(filelength, int.MaxValue);
															
														progressBar.Refresh();
														this._txtProgressBar.Text = "Downloading " + localfilename;
														this._txtProgressBar.Refresh();
														this._txtLocalFilePath.Refresh();
														this._btnBrowse.Refresh();
														this._btnCancel.Refresh();
														this._btnProcess.Refresh();
														this.lblLocalFilePath.Refresh();
														this.lblProgressBar.Refresh();
														this.notifyIcon1.Text = "Downloading from " + feedURL;
													});

													// ReadBytes returns an empty array only at the end
													// of the stream, and that ends the loop.
													while ( (readBuffer = enclosBinaryReader.ReadBytes(4096)) .Length > 0)
													{
														// BeginInvoke: the download does not wait for the bar.
														this.BeginInvoke((MethodInvoker)delegate
														{
															if (this.progressBar.Value < this.progressBar.Maximum)
															{															
																this.progressBar.PerformStep();																
															}
														});
														bwFileWriter.Write(readBuffer);
													}
																										
													// Closing the writer also closes fs, and closing the
													// reader closes the response stream.
													bwFileWriter.Close();
													enclosBinaryReader.Close();
													// The file is whole: nothing is left to remove.
													fs = null;
												}															
											}
										}									
									}
								}
							}
						}
					}
					catch(Exception)
					{
						// keep going to the next url; a file left half written by a stop or an
						// error is removed, so that a later run fetches it again.
						if (fs != null)
						{
							// The handle is closed before deleting, since the open FileShare.None
							// handle would block File.Delete. ThreadAbortException also lands in
							// this catch, so a Stop removes the partial file; the runtime then
							// raises the abort again after the finally, and the outer catch ends
							// the thread.
							fs.Close();
							File.Delete(localfilepath);
						}
					}
					finally
					{
						// response, enclos, stream and fs are shared across feeds, so whatever the last
						// feed opened is closed here.
						if (response != null)
							response.Close();
						if (enclos != null)
							enclos.Close();
						if (stream != null)
							stream.Close();
						if (fs != null)
							fs.Close();
					}
				}

				// Reached only when the walk over the nodes was not aborted; it resets the
				// controls and the button's Download role on the form's thread.
				this.Invoke((MethodInvoker)delegate
				{
					_txtProgressBar.Text = "Download Completed!";
					EnableDisableControls(true);
					this.progressBar.Refresh();
					this.notifyIcon1.Text = "RSSBot";
					this.downloadRunning = false;
					this._btnProcess.Text = "Download";
				});
			}
			catch(ThreadAbortException)
			{
			}
		}

		private void _btnCancel_Click(object sender, System.EventArgs e)
		{            
			// Runs on the form's thread, so unlike downloadPodcasts it reads the controls
			// directly, saving the folder and day limit before quitting.
			int iNumOfDays = -1;
			
			if (this.chkPubDate.Checked == true && this.txtDays.Text.Length > 0)
			{
				// Text that is not a whole number, such as "5.", means no age limit.
				if (int.TryParse(this.txtDays.Text, out iNumOfDays) == false)
				{
					iNumOfDays = -1;
				}
			}
			ConfigSettings.WriteSettings(this._txtLocalFilePath.Text, iNumOfDays);

			Application.Exit();	
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			string filepath = null;
			int numofdays = -1;
			
			// A negative numofdays leaves the box unchecked, which means no age limit.
			ConfigSettings.ReadSettings(ref filepath, ref numofdays); 
			
			_txtLocalFilePath.Text = filepath;

			// just add the strings for now
			foreach(SettingsInfo cs in _rssfeeds)

			{
				// Entries with an empty FeedUrl are not shown.
				if (cs.FeedUrl.Length > 0)
				{
					this._viewFeedUrls.Nodes.Add(cs.FeedUrl);
				}
			}

			if (numofdays >= 0)
			{
				chkPubDate.Checked = true;
				txtDays.Text = numofdays.ToString();
			}
			
			if (chkPubDate.Checked == true)
			{                
				txtDays.Enabled = true;
			}
			else
			{                
				txtDays.Enabled = false;
			}
		}

		private void folderBrowserDialog1_HelpRequest(object sender, System.EventArgs e)
		{
        
		}

		private void _btnBrowse_Click(object sender, System.EventArgs e)
		{
			DialogResult dr = this.folderBrowserDialog1.ShowDialog();

			if (dr == DialogResult.OK)
			{
				this._txtLocalFilePath.Text = folderBrowserDialog1.SelectedPath;
			}
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// Same toggle as the button, so from the tray it either starts a download or stops the
			// running one.
			_btnProcess_Click(sender,e);
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.WindowState = FormWindowState.Normal;
			this.ShowInTaskbar = true;
			this.Show();
			this.Focus();
			this.notifyIcon1.Visible = false;	
			this.CenterToScreen();
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			// Quits without writing the folder and day limit, unlike the Exit button.
			Application.Exit();			
		}

		private void notifyIcon1_MouseDown(object sender, MouseEventArgs e)
		{			
		}

		private void WebBot_Resize(object sender, System.EventArgs e)
		{           
			// Minimizing hides the window and leaves the tray icon; any other resize shows the
			// window, centers it and hides the tray icon.
			if (WindowState == FormWindowState.Minimized) 
			{
				Hide();
				ShowInTaskbar = false;
				this.notifyIcon1.Visible = true;				
			}
			else
			{
				this.WindowState = FormWindowState.Normal;
				this.ShowInTaskbar = true;
				this.Show();
				this.Focus();
				this.notifyIcon1.Visible = false;	
				this.CenterToScreen();
			}
		}

		private void ReadFeeds()
		{
			// The config file sits beside the executable, and its path is set here before any
			// other ConfigSettings call this class makes.
			ConfigSettings.ConfigFilePath = Application.StartupPath + "\\Config.xml";

			_rssfeeds = ConfigSettings.ReadFeeds();             
		}

		private void btnAddFeed_Click(object sender, System.EventArgs e)
		{
			AddFeed addFeed = new AddFeed();

			if (addFeed.ShowDialog()!=DialogResult.OK)               
			{
				return;
			}
			
			if (addFeed.localNewFeed != null)
			{                                
				// determine if the local new feed is not empty
				if (addFeed.localNewFeed.Length > 0)
				{                    
					if (addFeed.localNewFeed.StartsWith("http://"))
					{
						addFeed.localNewFeed = addFeed.localNewFeed.Replace("http://","");
					}

					// Duplicates are judged without case, against the tree rather than the config
					// file.
					if (FeedFoundInList(addFeed.localNewFeed) == false)
					{                        
						ConfigSettings.WriteSetting("FeedUrl", addFeed.localNewFeed);

						_viewFeedUrls.Nodes.Add(addFeed.localNewFeed);
					}
				}
			}
		}

		private bool FeedFoundInList(string newfeed)
		{
			foreach (TreeNode treenode in this._viewFeedUrls.Nodes)
			{
				if (String.Compare(treenode.Text, newfeed,true)==0)
				{
					return true;
				}
			}
			return false;
		}

		private void btnDeleteFeed_Click(object sender, System.EventArgs e)
		{
			int inumofnodes = _viewFeedUrls.Nodes.Count;
			TreeNode treenode;

			// Walking back from the last node keeps the indices of unvisited nodes unchanged as
			// checked ones are removed; with three nodes and the middle one checked, index 1 goes
			// and index 0 is still the first node.
			for (int i=inumofnodes-1; i >= 0; i--)
			{
				treenode = _viewFeedUrls.Nodes[i];

				if (treenode.Checked == true)
				{                    
					ConfigSettings.RemoveSetting(treenode.Text);
					treenode.Remove();
				}
			}
		}

		private void chkPubDate_CheckedChanged(object sender, System.EventArgs e)
		{
			if (chkPubDate.Checked == true)
			{                
				txtDays.Enabled = true;
			}
			else
			{                
				txtDays.Enabled = false;
			}
		}

		private void txtDays_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			const char DOT_KEY = (char)46;
			const char BACK_SPACE = (char)8;

			int numKeyPressed = e.KeyChar;

			// Digits 0 to 9, backspace and the dot get through, and every other key is swallowed;
			// a second dot is refused below.
			if (!IsNumberInRange(numKeyPressed, 48, 57) && numKeyPressed != BACK_SPACE && numKeyPressed != DOT_KEY) 
			{                
				e.Handled = true;                
			}

			// decimal only once
			if(numKeyPressed == DOT_KEY)
			{
				e.Handled = txtDays.Text.IndexOf(".") > -1;
			}
		}

		bool IsNumberInRange(int Val, int Min, int Max)
		{
			if ( Val >= Min && Val <= Max) 
				return true;
			else        
				return false;     
		}

		/// <summary>
		/// The Download button is left out because during a download it stays live as Stop.
		/// </summary>
		private void EnableDisableControls(bool bvalue)
		{
			btnAddFeed.Enabled = bvalue;
			btnDeleteFeed.Enabled = bvalue;
			_btnCancel.Enabled = bvalue;
			_btnBrowse.Enabled = bvalue;
			chkPubDate.Enabled = bvalue;
			txtDays.Enabled = bvalue;
			_viewFeedUrls.Enabled = bvalue;
			_txtLocalFilePath.Enabled = bvalue;			
		}

		private void notifyIcon1_DoubleClick(object sender, System.EventArgs e)
		{
			// Brings the window back from the tray by the same steps as the Show menu item.
			this.WindowState = FormWindowState.Normal;
			this.ShowInTaskbar = true;
			this.Show();
			this.Focus();
			this.notifyIcon1.Visible = false;	
			this.CenterToScreen();
		}
	}
}
