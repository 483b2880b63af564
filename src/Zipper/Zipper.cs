/*
 * Converts token files between Unicode, binary and compressed formats, taking paths from the
 * command line or from files dropped on the form. The constructor turns switches into control
 * settings and keeps the remaining paths in args. On first activation, or on each drop, Process
 * expands those paths into a file list, using AddDirectoryFiles for folders. It then reads,
 * validates and rewrites each file through TokenFile, reporting results in textOut.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using GALDARA.MSTS.Tokens;

namespace GALDARA.MSTS.Zipper
{
	public class ZipperForm: Form
	{
		private CheckBox checkRecurse;
		Label labelFilter;
		private RadioButton radioToggle;
		private RadioButton radioBinary;
		private RadioButton radioCompress;
		Label FileName;
		private ProgressBar progBar;
		private TextBox textFilter;
		private RadioButton radioUnicode;
		private TextBox textOut;
		/// <summary>
		/// Guards ZipperFormActivated so that command-line processing runs only on the first
		/// activation.
		/// </summary>
		private bool started = false;
		private bool strict = false;
		/// <summary>
		/// Stays null when no path arguments are given, so the form just waits for a drop.
		/// </summary>
		private string[] args = null;

		public ZipperForm(string[] args)
		{
			InitializeComponent();
			Text += Application.ProductVersion;

			ArrayList names = new ArrayList(args.Length);
			foreach (string arg in args)
			{
				// Unrecognised switches are ignored; "/f=*.s" sets the filter to "*.s".
				if (arg.StartsWith("/"))
				{
					if (arg == "/b") radioBinary.Checked = true;
					else if (arg == "/c") radioCompress.Checked = true;
					else if (arg == "/u") radioUnicode.Checked = true;
					else if (arg == "/r") checkRecurse.Checked = true;
					else if (arg == "/s") strict = true;
					else if (arg.StartsWith("/f=")) textFilter.Text = arg.Substring(3);
				}
				else names.Add(arg);
			}
			if (names.Count > 0) this.args = (string[])names.ToArray(typeof(string));
		}

		private void AddDirectoryFiles(DirectoryInfo dirInfo, ArrayList fileNames)
		{
			// A non-empty filter replaces the default "*.s" and "*.w" patterns rather than adding
			// to them.
			if (textFilter.Text != "")
			{
				foreach (FileInfo fileInfo in dirInfo.GetFiles(textFilter.Text))
				{
					fileNames.Add(fileInfo.FullName);
				}
			}
			else
			{
				foreach (FileInfo fileInfo in dirInfo.GetFiles("*.s"))
				{
					fileNames.Add(fileInfo.FullName);
				}
				foreach (FileInfo fileInfo in dirInfo.GetFiles("*.w"))
				{
					fileNames.Add(fileInfo.FullName);
				}
			}

			if (checkRecurse.Checked)
			{
				foreach (DirectoryInfo d in dirInfo.GetDirectories())
					AddDirectoryFiles(d, fileNames);
			}
		}

		private bool Process()
		{
			this.Cursor = Cursors.WaitCursor;

			ArrayList fileNames = new ArrayList();

			foreach (string name in args)
			{
				// Names that are neither an existing file nor an existing directory are dropped
				// without being reported.
				if (File.Exists(name)) fileNames.Add(name);
				else if (Directory.Exists(name))
					AddDirectoryFiles(new DirectoryInfo(name), fileNames);
			}

			// Toggle mode ignores this value and picks each file's target from its current format.
			TokenFile.FileFormat format = TokenFile.FileFormat.Unicode;
			if (radioBinary.Checked) format = TokenFile.FileFormat.Binary;
			else if (radioCompress.Checked) format = TokenFile.FileFormat.Compressed;

			ArrayList failedNames = new ArrayList();
			int processed = 0;

			progBar.Maximum = fileNames.Count;
			progBar.Value = 0;
			textOut.Text = fileNames.Count.ToString() + " file(s) to process!";
			FileName.Visible = true;

			foreach (string name in fileNames)
			{
				// The bar steps before each file is handled, and DoEvents lets the label and bar
				// repaint during the loop.
				progBar.PerformStep();
				// If the path has no backslash, LastIndexOf returns -1 and the whole name is
				// shown.
				FileName.Text = name.Substring(name.LastIndexOf("\\") + 1);
				Application.DoEvents();

				try
				{
					TokenFile tokens = TokenFile.ReadFile(name);
					if (!tokens.Validate(strict)) // Don't try to process a bad file!
					{
						failedNames.Add(name);
						continue;
					}

					if (!radioToggle.Checked)
					{
						if (tokens.Format != format)
						{
							tokens.Format = format;
							// The file is written only if the new format was actually applied.
							if (tokens.Format == format)
							{
								tokens.WriteFile(name);
								processed++;
							}
						}
					}
					else if (tokens.Format == TokenFile.FileFormat.Unicode)
					{
						// Unicode files become compressed when DoesBinary allows it; other files
						// become Unicode when DoesUnicode allows it.
						if (tokens.DoesBinary)
						{
							tokens.Format = TokenFile.FileFormat.Compressed;
							tokens.WriteFile(name);
							processed++;
						}
					}
					else if (tokens.DoesUnicode)
					{
						tokens.Format = TokenFile.FileFormat.Unicode;
						tokens.WriteFile(name);
						processed++;
					}
				}
				catch
				{
					failedNames.Add(name);
				}
			}

			FileName.Visible = false;
			textOut.AppendText("\r\n\r\n" + processed + " file(s) processed successfully!");
			// Files that pass validation but need no change count as untouched: 10 files with 2
			// failed and 5 processed leave 3.
			textOut.AppendText("\r\n" + (fileNames.Count - failedNames.Count - processed) +
				" file(s) left untouched.");
			if (failedNames.Count > 0)
			{
				textOut.AppendText("\r\nCould not process the following file(s):");
				foreach (string name in failedNames)
					textOut.AppendText("\r\n" + name);
			}
			progBar.Value = 0;
			FileName.Text = "";

			ResetCursor();
			// True only when no file failed to validate or threw while being read or written.
			return (failedNames.Count == 0);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		///  the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ZipperForm));
			this.textOut = new System.Windows.Forms.TextBox();
			this.radioUnicode = new System.Windows.Forms.RadioButton();
			this.textFilter = new System.Windows.Forms.TextBox();
			this.progBar = new System.Windows.Forms.ProgressBar();
			this.FileName = new System.Windows.Forms.Label();
			this.radioCompress = new System.Windows.Forms.RadioButton();
			this.radioBinary = new System.Windows.Forms.RadioButton();
			this.radioToggle = new System.Windows.Forms.RadioButton();
			this.labelFilter = new System.Windows.Forms.Label();
			this.checkRecurse = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// textOut
			// 
			this.textOut.BackColor = System.Drawing.Color.Gainsboro;
			this.textOut.ForeColor = System.Drawing.Color.Navy;
			this.textOut.Location = new System.Drawing.Point(2, 49);
			this.textOut.MaxLength = 999999;
			this.textOut.Multiline = true;
			this.textOut.Name = "textOut";
			this.textOut.ReadOnly = true;
			this.textOut.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textOut.Size = new System.Drawing.Size(382, 102);
			this.textOut.TabIndex = 6;
			this.textOut.Text = "Drop file(s) and/or folder(s) on window/icon to (de)compress MSTS file(s).\r\n" +
				"Add switche(s) to shortcut(s) for the different options above:\r\n" +
				"\t[/b | /c | /u] [/r] [/f=<pattern>] [<file(s) and/or folder(s)>]\r\n" +
				"/b | /c | /u  - change file(s) to specified format, default (Toggle) is to\r\n" +
				"                    make file Unicode if not and compressed if Unicode.\r\n" +
				"/r  - process folder(s) recursively (MSTS folder & everything will be done)\r\n" +
				"/f=<pattern>  - only process file(s) matching filter pattern (* = wildcard)\r\n" +
				"_________________________________________________________\r\n" +
				"By Jane Doe using #develop and #ziplib from www.icsharpcode.net.\r\n" +
				"Based on work by John Smith. Free to use & share, don't sell.";
			// 
			// radioUnicode
			// 
			this.radioUnicode.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.radioUnicode.ForeColor = System.Drawing.Color.Gainsboro;
			this.radioUnicode.Location = new System.Drawing.Point(288, 0);
			this.radioUnicode.Name = "radioUnicode";
			this.radioUnicode.Size = new System.Drawing.Size(96, 24);
			this.radioUnicode.TabIndex = 3;
			this.radioUnicode.Text = "Unicode /u";
			// 
			// textFilter
			// 
			this.textFilter.BackColor = System.Drawing.Color.Gainsboro;
			this.textFilter.ForeColor = System.Drawing.Color.Navy;
			this.textFilter.Location = new System.Drawing.Point(240, 24);
			this.textFilter.Name = "textFilter";
			this.textFilter.Size = new System.Drawing.Size(120, 20);
			this.textFilter.TabIndex = 5;
			this.textFilter.Text = "";
			// 
			// progBar
			// 
			this.progBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.progBar.Location = new System.Drawing.Point(2, 153);
			this.progBar.Name = "progBar";
			this.progBar.Size = new System.Drawing.Size(382, 23);
			this.progBar.Step = 1;
			this.progBar.TabIndex = 99;
			// 
			// FileName
			// 
			this.FileName.BackColor = System.Drawing.Color.Gainsboro;
			this.FileName.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			this.FileName.Font = new System.Drawing.Font("Tahoma", 20F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.FileName.ForeColor = System.Drawing.Color.Navy;
			this.FileName.Location = new System.Drawing.Point(24, 80);
			this.FileName.Name = "FileName";
			this.FileName.Size = new System.Drawing.Size(336, 40);
			this.FileName.TabIndex = 99;
			this.FileName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.FileName.UseMnemonic = false;
			this.FileName.Visible = false;
			// 
			// radioCompress
			// 
			this.radioCompress.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.radioCompress.ForeColor = System.Drawing.Color.Gainsboro;
			this.radioCompress.Location = new System.Drawing.Point(172, 0);
			this.radioCompress.Name = "radioCompress";
			this.radioCompress.Size = new System.Drawing.Size(112, 24);
			this.radioCompress.TabIndex = 2;
			this.radioCompress.Text = "Compressed /c";
			// 
			// radioBinary
			// 
			this.radioBinary.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.radioBinary.ForeColor = System.Drawing.Color.Gainsboro;
			this.radioBinary.Location = new System.Drawing.Point(88, 0);
			this.radioBinary.Name = "radioBinary";
			this.radioBinary.Size = new System.Drawing.Size(88, 24);
			this.radioBinary.TabIndex = 1;
			this.radioBinary.Text = "Binary /b";
			// 
			// radioToggle
			// 
			this.radioToggle.Checked = true;
			this.radioToggle.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.radioToggle.ForeColor = System.Drawing.Color.Gainsboro;
			this.radioToggle.Location = new System.Drawing.Point(16, 0);
			this.radioToggle.Name = "radioToggle";
			this.radioToggle.Size = new System.Drawing.Size(80, 24);
			this.radioToggle.TabIndex = 0;
			this.radioToggle.TabStop = true;
			this.radioToggle.Text = "Toggle";
			// 
			// labelFilter
			// 
			this.labelFilter.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.labelFilter.ForeColor = System.Drawing.Color.Gainsboro;
			this.labelFilter.Location = new System.Drawing.Point(174, 28);
			this.labelFilter.Name = "labelFilter";
			this.labelFilter.Size = new System.Drawing.Size(80, 23);
			this.labelFilter.TabIndex = 99;
			this.labelFilter.Text = "Filter /f=";
			// 
			// checkRecurse
			// 
			this.checkRecurse.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.checkRecurse.ForeColor = System.Drawing.Color.Gainsboro;
			this.checkRecurse.Location = new System.Drawing.Point(24, 24);
			this.checkRecurse.Name = "checkRecurse";
			this.checkRecurse.Size = new System.Drawing.Size(144, 24);
			this.checkRecurse.TabIndex = 4;
			this.checkRecurse.Text = "Recurse folder(s) /r";
			// 
			// ZipperForm
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Navy;
			this.ClientSize = new System.Drawing.Size(386, 178);
			this.Controls.Add(this.FileName);
			this.Controls.Add(this.textOut);
			this.Controls.Add(this.textFilter);
			this.Controls.Add(this.labelFilter);
			this.Controls.Add(this.progBar);
			this.Controls.Add(this.checkRecurse);
			this.Controls.Add(this.radioUnicode);
			this.Controls.Add(this.radioCompress);
			this.Controls.Add(this.radioBinary);
			this.Controls.Add(this.radioToggle);
			this.DockPadding.All = 2;
			this.ForeColor = System.Drawing.Color.Gainsboro;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "ZipperForm";
			this.Text = "TrainSim Zipper ";
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.ZipperFormDragDrop);
			this.Activated += new System.EventHandler(this.ZipperFormActivated);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.ZipperFormDragEnter);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new ZipperForm(args));
		}

		private void ZipperFormActivated(object sender, EventArgs e)
		{
			if (!started)
			{
				started = true;
				if (args != null)
				{
					Application.DoEvents();
					// The application exits only after a fully successful run, so any failure list
					// stays on screen.
					if (Process()) Application.Exit();
				}
			}
		}

		private void ZipperFormDragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effect = DragDropEffects.Copy;
			else
				e.Effect = DragDropEffects.None;
		}

		private void ZipperFormDragDrop(object sender, DragEventArgs e)
		{
			args = (string[]) e.Data.GetData(DataFormats.FileDrop);
			// The result is ignored, so the window stays open after processing dropped files.
			Process();
		}
	}
}
