/*
 * Takes video page links typed one per line, turns each into a list row plus a queued key, and
 * downloads each queued video to disk on its own background worker. processInput resolves each
 * link through YouTubeURLParser, fills a five-column row (title, video URL, status, progress,
 * hash) and hands the hash to DownloadQueue. queueMonitor polls that queue every 500 ms, finds the
 * row whose hidden hash column matches, and starts a worker that streams the file and reports
 * percentages back to that row. The transCount spin guard keeps the UI thread and the monitor from
 * touching the row list at the same time. MainWindow_Load has to run before anything reads
 * OUTPUT_DIR, DOWNLOAD_HQ or the columns: it checks the stored serial code, loads both settings
 * from the registry and creates the columns.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Text; 

namespace YouTubeDownloader
{
    public class MainWindow : Form
    {
        public const string REG_KEY = "Software\\GALRARIX Multimedia\\YouTubeDownloader";
        /// <summary>
        /// Serial code that MainWindow_Load compares with the stored value after upper-casing it.
        /// </summary>
        public const string THECODE = "VENTURE";
        
        /// <summary>
        /// Folder that downloads are written to. MainWindow_Load sets it from the registry or the
        /// desktop default, and ProgramSettings changes it; it is static so the other forms can
        /// read it.
        /// </summary>
        public static string OUTPUT_DIR;
        /// <summary>
        /// Read by YouTubeURLParser.buildURL when a link is resolved, so a change affects only
        /// links added afterwards.
        /// </summary>
        public static bool DOWNLOAD_HQ;

        /// <summary>
        /// Spin-lock counter. A caller owns the row list while its Interlocked.Increment returns 1;
        /// any other caller sees 2 or more, undoes its increment and retries every 50 ms. Each
        /// acquire must be matched by exactly one decrement, or the UI and the monitor both wait
        /// forever.
        /// </summary>
        private int transCount;

        private System.ComponentModel.IContainer components = null;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private TextBox tbInputURLs;
        private Label lblInputURLs;
        private Button btAddURLs;
        private ToolStripMenuItem aboutToolStripMenuItem;
        /// <summary>
        /// Columns by index: 0 title, 1 video URL, 2 status, 3 progress, 4 hash. Every SubItems[n]
        /// in this class depends on that order.
        /// </summary>
        private ListView listView1;

        /// <summary>
        /// Runs the endless polling loop for the life of the form.
        /// </summary>
        private System.ComponentModel.BackgroundWorker queueMonitor = new System.ComponentModel.BackgroundWorker();

        public MainWindow()
        {
            InitializeComponent();

            // Started after InitializeComponent because the loop reads listView1.
            InitializeQueueMonitor();
        }

        private void InitializeQueueMonitor()
        {
            queueMonitor.DoWork += new System.ComponentModel.DoWorkEventHandler(queueMonitor_DoWork);
            queueMonitor.RunWorkerAsync();
        }

        /// <summary>
        /// Never returns. Each pass sleeps 500 ms and takes at most one hash, so at most one
        /// download starts per half second; each job gets its own BackgroundWorker, so several
        /// downloads can run at once.
        /// </summary>
        private void queueMonitor_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {

            while (true)
            {
                System.Threading.Thread.Sleep(500);
                string hash = DownloadQueue.getNextDownload();
                if (hash != null)
                {
                        System.ComponentModel.BackgroundWorker downloadWorker = new System.ComponentModel.BackgroundWorker();

                        // Must be true, or ReportProgress in downloadWorker_DoWork throws
                        // InvalidOperationException.
                        downloadWorker.WorkerReportsProgress = true;
                        downloadWorker.DoWork +=
                        new System.ComponentModel.DoWorkEventHandler(downloadWorker_DoWork);
                        downloadWorker.RunWorkerCompleted +=
                            new System.ComponentModel.RunWorkerCompletedEventHandler(
                        downloadWorker_RunWorkerCompleted);
                        downloadWorker.ProgressChanged +=
                            new System.ComponentModel.ProgressChangedEventHandler(
                        downloadWorker_ProgressChanged);
                        ListViewItem matchingLVI = null;
                        // Takes the guard before scanning rows so that processInput cannot add
                        // rows while the collection is being enumerated.
                        while (Interlocked.Increment(ref transCount) > 1)
                        {
                            Interlocked.Decrement(ref transCount);
                            System.Threading.Thread.Sleep(50);
                        }
                        foreach (ListViewItem lvi in this.listView1.Items)
                        {
                            // Matching on the hash rather than the title or URL keeps two adds of
                            // the same link apart, because each add gets a different hash.
                            if (lvi.SubItems[4].Text.Equals(hash))
                            {
                                matchingLVI = lvi;
                                break;
                            }
                        }
                        Interlocked.Decrement(ref transCount);

                        // The worker and row travel with the job so that progress reaches the
                        // right row. With no matching row, lvi is null and DoWork downloads
                        // nothing. A download that throws marks its row with the error.
                        downloadWorker.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs ce)
                        {
                            if (ce.Error != null && matchingLVI != null)
                                matchingLVI.SubItems[2].Text = "Failed: " + ce.Error.Message;
                        };
                        downloadWorker.RunWorkerAsync(new WorkerHashPair(downloadWorker, matchingLVI, hash));

                    }
                }
            
            
        }

        /// <summary>
        /// Runs on the worker thread. It reads the URL from column 1 and writes to a file named
        /// after the title in column 0 inside OUTPUT_DIR, reporting a percentage after each chunk
        /// of up to 8192 bytes. An exception leaves this method and reaches RunWorkerCompleted as
        /// ce.Error. Writing row text from this thread works because MainWindow_Load turns off
        /// CheckForIllegalCrossThreadCalls.
        /// </summary>
        public void downloadWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            WorkerHashPair pair = (WorkerHashPair)e.Argument;
            System.ComponentModel.BackgroundWorker worker = pair.worker;
            ListViewItem lvi = pair.lvi;

            const int bufferSize = 8192;

            if (lvi != null)
            {
                lvi.SubItems[2].Text = "Downloading";
                
                WebResponse response = null;
                WebRequest request = WebRequest.Create(lvi.SubItems[1].Text);
                HttpWebResponse httpResp = (HttpWebResponse)request.GetResponse();
                long totalDownloadSize = httpResp.ContentLength;
                // Without a content length the share is unknown, so 0 stands until the end.
                bool sizeUnknown = totalDownloadSize < 1;

                //  Find the size of the .flv files so we can show a progress bar
                //  ContentLength sometimes isn't set..therefore we have to do this
                if (sizeUnknown)
                {
                    totalDownloadSize = 1;
                }

                response = request.GetResponse();
                using (BinaryReader reader = new BinaryReader(response.GetResponseStream()))
                {
                    //Start Processing the Output File

                    String outputFile = getOutputFilename(OUTPUT_DIR + '\\' + toFileName(lvi.SubItems[0].Text));

                    // File.Create truncates the empty placeholder that getOutputFilename may
                    // already have created under this name.
                    using (BinaryWriter writer = new BinaryWriter(File.Create(outputFile)))
                    {
                        byte[] buffer = new byte[bufferSize];
                        int read = 0;
                        long totalWritten = 0;


                        // Stops when a read returns 0 or the written total equals the expected
                        // length. With a length of 20000 the totals go 8192, 16384, 20000, and the
                        // loop ends without another read.
                        while (totalWritten != totalDownloadSize && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalWritten = totalWritten + read;
                            writer.Write(buffer, 0, read);

                            // With 16384 of 20000 bytes written this is 0.8192 * 100, which the
                            // int cast turns into 81.
                            worker.ReportProgress(sizeUnknown ? 0 : (int)(((float)totalWritten /
        totalDownloadSize) * 100), pair);
                        }
                        // For an unknown size this single report of 100 is what sets the row to
                        // Completed in downloadWorker_ProgressChanged.
                        if (sizeUnknown)
                            worker.ReportProgress(100, pair);
                        writer.Flush();
                        writer.Close();
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// BackgroundWorker raises this after success or failure alike, so the queue count drops
        /// even when the download threw or no row was found.
        /// </summary>
        public void downloadWorker_RunWorkerCompleted(
            object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            DownloadQueue.decrementQueue();
        }


        /// <summary>
        /// Status becomes Completed only on a report of exactly 100. For a known size that happens
        /// when the written total reaches ContentLength.
        /// </summary>
        private void downloadWorker_ProgressChanged(object sender,
            System.ComponentModel.ProgressChangedEventArgs e)
        {
            WorkerHashPair pair = (WorkerHashPair)e.UserState;
            ListViewItem lvi = pair.lvi;

            if (lvi != null)
            {
                lvi.SubItems[3].Text = e.ProgressPercentage.ToString() + " %";
                if (e.ProgressPercentage == 100)
                {
                    lvi.SubItems[2].Text = "Completed";
                }
            }
        }

        /// <summary>
        /// Runs once when the form is first shown, before any URLs can be added through the button.
        /// </summary>
        public void MainWindow_Load(object sender, EventArgs e)
        {
            //Make Sure The User Has Put A Serial Code In
            string serial = RegControl.readValue("SerialCode");

            //If the registry doesn't contain the Serial Code key, or the serial code is wrong,
            //then prompt the user with the serial box
            if(serial == null || !serial.ToUpper().Equals(THECODE))
            {
                // Modal. Loading continues after the dialog closes, whatever was entered.
                new SerialDialog().ShowDialog();
            }

            //grab the output directory, on first run default to the desktop..place in registry
            string outputDir = RegControl.readValue("Download Location");
           

            // On first run the desktop path is stored, so later runs read it back from the
            // registry.
            if (outputDir == null)
            {
                OUTPUT_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                RegControl.setValue("Download Location", OUTPUT_DIR);
            }
            else
            {
                OUTPUT_DIR = outputDir;
            }

            string dlHQ = RegControl.readValue("Download HQ");

            if (dlHQ == null)
            {
                DOWNLOAD_HQ = true;
                RegControl.setValue("Download HQ", "1");
            }
            else
            {
                // Any stored value other than "1" means false.
                DOWNLOAD_HQ = dlHQ.Equals("1");
            }

            // The order of these Add calls fixes the SubItems indexes that the rest of the class
            // uses.
            listView1.Columns.Add("VideoName", "Video Name");    
            listView1.Columns.Add("Url", "Url");    
            listView1.Columns.Add("Status", "Status");            
            listView1.Columns.Add("Progress", "Progress");            
            listView1.Columns.Add("HashCode", "HashCode");     

            // Placed after the columns exist, because setObjectSizes indexes Columns[0] to
            // Columns[4].
            setObjectSizes();

            listView1.View = View.Details;
            listView1.LabelEdit = false;
            listView1.AllowColumnReorder = true;
            listView1.CheckBoxes = false;
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            // Sorting by title reorders rows, which is harmless because rows are found by hash,
            // never by position.
            listView1.Sorting = SortOrder.Ascending;
            // Lets worker threads set row text directly. With the check on, those writes throw
            // InvalidOperationException while a debugger is attached.
            CheckForIllegalCrossThreadCalls = false;
        }

        private void btAddURLs_Click(object sender, EventArgs e)
        {
            processInput();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Runs on the UI thread and holds the guard for the whole call, including each page fetch,
        /// so the monitor waits until every row from this batch exists.
        /// </summary>
        private void processInput()
        {
            while (Interlocked.Increment(ref transCount) > 1)
            {
                Interlocked.Decrement(ref transCount);
                System.Threading.Thread.Sleep(50);
            }
            string urls = tbInputURLs.Text;
            char[] delim = { '\n' }; //there is a carraige return on the text as well

            // Splitting on '\n' alone leaves a trailing '\r' on each piece except the last. The
            // Trim before hashing removes it.
            string[] urlList = urls.Split(delim);

            //loop program through input and try to find each url, then create a job to download it
            for(int i = 0; i < urlList.Length; i++)
            {
                //if its a link it will start with http://
                //trim it off, and save the url with the flv video file
                if (urlList[i].ToLower().StartsWith("http://"))
                {
                    YouTubeURLandTitle info = YouTubeURLParser.getUrlAndTitle(urlList[i]);

                    //if the parser found the url and title, the schedule the download
                    if (info != null)
                    {
                        urlList[i] = urlList[i].Trim();

                        // Adding a random double makes the same link give a different key each
                        // time. The result is 40 uppercase hex characters, because SHA-1 produces
                        // 20 bytes.
                        string hashcode = CalculateSHA1(urlList[i] + new Random().NextDouble().ToString(), Encoding.Default);
                        ListViewItem item = listView1.Items.Add(info.getTitle());
                        item.SubItems.Add(info.getURL());
                        item.SubItems.Add("Queued");
                        item.SubItems.Add("0 %");
                        item.SubItems.Add(hashcode);
                        // The hash is queued only after its row exists, so the monitor's scan can
                        // find the row.
                        DownloadQueue.addToQueue(hashcode);
                    }
                }

            }
            tbInputURLs.Clear();
            Interlocked.Decrement(ref transCount);
        }

        /// <summary>
        /// Hashes the text's bytes in the given encoding and returns them as uppercase hex with
        /// BitConverter's dashes removed.
        /// </summary>
        public static string CalculateSHA1(string text, Encoding enc)

        {
            byte[] buffer = enc.GetBytes(text);
            System.Security.Cryptography.SHA1CryptoServiceProvider cryptoTransformSHA1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();

            return BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "");

        }

        /// <summary>
        /// s is the path without an extension. If s.FLV exists, it tries s0000000000.FLV,
        /// s0000000001.FLV and so on until one is free. Otherwise it creates an empty s.FLV to
        /// claim the name. If that creation throws, it numbers "Output NNNNNNNNNN.FLV" inside
        /// OUTPUT_DIR instead. Numbered names are returned but not created.
        /// </summary>
        private String getOutputFilename(String s)
        {
            int i = 0;
            if (File.Exists(s + ".FLV"))
            {
                for (; File.Exists(s + padNumberAddFLV(i, "FLV")); i++)
                { }
                return s + padNumberAddFLV(i, "FLV");
            }
            else
            {
                try
                {
                    File.Create(s + ".FLV").Close();
                    return s + ".FLV";
                }
                catch (Exception)
                {
                    for (; File.Exists(OUTPUT_DIR + @"\" + "Output " + padNumberAddFLV(i, "FLV")); i++)
                    {
                    }
                    return OUTPUT_DIR + @"\" + "Output " + padNumberAddFLV(i, "FLV");
                }
            }
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '_', keeping the
        /// length: "A/B: C" becomes "A_B_ C".
        /// </summary>
        private static String toFileName(String title)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(title.Length);
            foreach (char c in title)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Left-pads the number to ten digits and adds the extension, so 7 and "FLV" give
        /// "0000000007.FLV".
        /// </summary>
        public String padNumberAddFLV(int i, String extension)
        {
            String padding = "0000000000";
            String num = "" + i;
            return padding.Substring(0, padding.Length - num.Length) + num + "." + extension;
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new AboutBox().ShowDialog();
        }

        private void MainWindow_Resize(object sender, EventArgs e)
        {
            // Auto-scaling can resize the form inside InitializeComponent, before MainWindow_Load
            // has added the columns that setObjectSizes sizes.
            if (listView1.Columns.Count > 0)
                setObjectSizes();
        }

        /// <summary>
        /// Lays the controls out from the form's current size: the text box takes the upper half
        /// and the list the lower half. With Height 400 the list sits at y 185 and is 160 high, the
        /// text box is 100 high, and the button sits at y 155. Columns 1 and 4 get width 0, which
        /// hides the URL and hash while their SubItems stay readable by code.
        /// </summary>
        private void setObjectSizes()
        {
            listView1.Location = new Point(15, this.Height / 2 - 15);
            listView1.Width = this.Width - 40;
            listView1.Height = this.Height / 2 - 40;
            listView1.Columns[0].Width = listView1.Width / 2 - 10;
            listView1.Columns[1].Width = 0;
            listView1.Columns[2].Width = listView1.Width / 4;
            listView1.Columns[3].Width = listView1.Width / 4;
            listView1.Columns[4].Width = 0;

            tbInputURLs.Location = new Point(15, 50);
            tbInputURLs.Width = this.Width - 40;
            tbInputURLs.Height = this.Height / 2 - 100;
            btAddURLs.Location = new Point(this.Width - 100, this.Height / 2 - 45);
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new ProgramSettings().ShowDialog();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tbInputURLs = new System.Windows.Forms.TextBox();
            this.lblInputURLs = new System.Windows.Forms.Label();
            this.btAddURLs = new System.Windows.Forms.Button();
            this.listView1 = new System.Windows.Forms.ListView();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(531, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.settingsToolStripMenuItem.Text = "Settings...";
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(114, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // tbInputURLs
            // 
            this.tbInputURLs.Location = new System.Drawing.Point(15, 51);
            this.tbInputURLs.Multiline = true;
            this.tbInputURLs.Name = "tbInputURLs";
            this.tbInputURLs.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbInputURLs.Size = new System.Drawing.Size(504, 129);
            this.tbInputURLs.TabIndex = 1;
            // 
            // lblInputURLs
            // 
            this.lblInputURLs.AutoSize = true;
            this.lblInputURLs.Location = new System.Drawing.Point(12, 35);
            this.lblInputURLs.Name = "lblInputURLs";
            this.lblInputURLs.Size = new System.Drawing.Size(209, 13);
            this.lblInputURLs.TabIndex = 2;
            this.lblInputURLs.Text = "Enter YouTube URLs Here (One Per Line):";
            // 
            // btAddURLs
            // 
            this.btAddURLs.Location = new System.Drawing.Point(443, 187);
            this.btAddURLs.Name = "btAddURLs";
            this.btAddURLs.Size = new System.Drawing.Size(75, 23);
            this.btAddURLs.TabIndex = 3;
            this.btAddURLs.Text = "Add URLs";
            this.btAddURLs.UseVisualStyleBackColor = true;
            this.btAddURLs.Click += new System.EventHandler(this.btAddURLs_Click);
            // 
            // listView1
            // 
            this.listView1.Location = new System.Drawing.Point(15, 220);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(503, 154);
            this.listView1.TabIndex = 4;
            this.listView1.UseCompatibleStateImageBehavior = false;
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(531, 386);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.btAddURLs);
            this.Controls.Add(this.lblInputURLs);
            this.Controls.Add(this.tbInputURLs);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainWindow";
            this.Text = "GALRARIX YouTube Downloader";
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.Resize += new System.EventHandler(this.MainWindow_Resize);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Passed both as the RunWorkerAsync argument and as the progress UserState, so the
        /// handlers that every worker shares can tell which row to update. lvi is null when no row
        /// had the hash.
        /// </summary>
        private class WorkerHashPair{
            public string hashcode;
            public System.ComponentModel.BackgroundWorker worker;
            public ListViewItem lvi;

            public WorkerHashPair(System.ComponentModel.BackgroundWorker bw, ListViewItem lvi, string hashcode){
                worker = bw;
                this.hashcode = hashcode;
                this.lvi = lvi;
            }
        }

    }
}
