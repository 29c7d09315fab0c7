/*
 * Converts a binary card file into JSON on a background thread. btnRun_Click copies the form's
 * settings into fields and starts the worker. worker_DoWork checks the file signature and version
 * and hands the reader to LoadVersion9 (tagged sections inflated through one reusable stream) or
 * LoadOldVersion (zlib-compressed blocks). Both loaders normalize each card through ConvDate and
 * CheckCardMedia into a shared ExportCounts, then call ExportSin11, which writes the cards in
 * chunks plus one template file. Controls touched from the worker are updated through Invoke, and
 * a second click on the run button requests cancellation, which the loops poll.
 */
namespace SinConverter
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Web.Script.Serialization;
	using System.Windows.Forms;

	/// <summary>
	/// メインフォーム
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>
		/// 読み込みバッファー 16Kbytes
		/// </summary>
		private const uint zbufsize = 16384;

		/// <summary>
		/// マトリクスのパス
		/// </summary>
		private string mtrxpath;

		/// <summary>
		/// マトリクスファイル（元のファイル）フルパス
		/// </summary>
		private string mtrxfile;

		/// <summary>
		/// （ef）フォルダ
		/// </summary>
		private string expfolder;

		/// <summary>
		/// 外部ドライブ１
		/// </summary>
		private string ex1;

		/// <summary>
		/// 外部ドライブ２
		/// </summary>
		private string ex2;

		/// <summary>
		/// 拡張子抜きファイル名
		/// </summary>
		private string exname;

		/// <summary>
		/// 不正な日付をどうするか
		/// 0=現在の日付に変換
		/// 1=文字列型に変換
		/// 2=数値型に変更
		/// </summary>
		private int cvtype;

		/// <summary>
		/// 中止ボタンが押されたかどうかを判定するために、BackgroundWorker_DoWorkイベントのe引数を保存しておく
		/// </summary>
		private DoWorkEventArgs we;

		/// <summary>
		/// Both drive lists get the same drive roots. btnRun_Click lower-cases the chosen texts,
		/// and CheckCardMedia matches absolute media paths against them.
		/// </summary>
		public MainForm()
		{
			this.InitializeComponent();

			this.cmbDate.SelectedIndex = 0;
			// This text becomes mtrxpath, and ConvertRelativePath expands "(ef)" to
			// Path.GetDirectoryName of it, so a file path here resolves to the file's folder.
			this.txtEF.Text = @"C:\Program Files\ShortIdeaNote\ShortIdeaNote.exe";
			string[] logicaldrive = Directory.GetLogicalDrives();
			this.cbex1.Items.AddRange(logicaldrive);
			this.cbex1.SelectedIndex = 0;
			this.cbex2.Items.AddRange(logicaldrive);
			this.cbex2.SelectedIndex = 0;
		}

		/// <summary>
		/// エディタのコンフィグファイルをロード
		/// </summary>
		/// <param name="br">BinaryReader</param>
		/// <returns>エディタのコンフィグファイル</returns>
		private TextEditorConfig LoadEditorConfig(BinaryReader br)
		{
			// Skips a leading 4-byte value, then reads the fields in file order. That moves the
			// reader 24 bytes in all: 4 skipped, 1 + 1 single bytes, four 32-bit colors (16) and 1
			// + 1 more bytes.
			br.ReadUInt32();
			TextEditorConfig ec = new TextEditorConfig();

			ec.guideflag = br.ReadByte();
			ec.vcharflag = br.ReadByte();
			ec.charcolor = br.ReadUInt32();
			ec.bgcolor = br.ReadUInt32();
			ec.fgcolor = br.ReadUInt32();
			ec.clinecolor = br.ReadUInt32();
			ec.wordwrap = br.ReadByte();
			ec.tabnumber = br.ReadSByte();
			
			return ec;
		}

		/// <summary>
		/// 版数８のファイルコンフィグの読み込み
		/// </summary>
		/// <param name="br">BinaryReader</param>
		/// <returns>ファイルコンフィグ</returns>
		private CardFileConfig LoadOldFileConfig(BinaryReader br)
		{
			// Reads exactly as many bytes as the marshalled struct occupies. The Unicode ByValTStr
			// fields take 2 bytes per character, so each 256-character field uses 512 bytes. The
			// array is pinned so its address cannot move while PtrToStructure copies from it, and
			// the handle is freed right after.
			byte[] values = br.ReadBytes(Marshal.SizeOf(typeof(OldCardFileConfig)));
			GCHandle hGC = GCHandle.Alloc(values, GCHandleType.Pinned);
			OldCardFileConfig fc = (OldCardFileConfig)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(values, 0), typeof(OldCardFileConfig));
			hGC.Free();

			// Copies into the class form so that both the old and the new load path hand
			// ExportSin11 the same CardFileConfig type.
			CardFileConfig newfc = new CardFileConfig();
			newfc.szMediaFolder = fc.szMediaFolder;
			newfc.szMarkFile = fc.szMarkFile;
			newfc.szLanguageFile = fc.szLanguageFile;
			newfc.szMascotFile = fc.szMascotFile;
			newfc.cMascotPosition = fc.cMascotPosition;
			newfc.szSkinFile = fc.szSkinFile;
			newfc.szREFontName = fc.szREFontName;
			newfc.nREFontSize = fc.nREFontSize;
			newfc.szGenreName = fc.szGenreName;
			newfc.szTitleName = fc.szTitleName;
			newfc.szDateName1 = fc.szDateName1;
			newfc.szDateName2 = fc.szDateName2;
			newfc.nIsProtected = fc.nIsProtected;
			return newfc;
		}

		/// <summary>
		/// ファイルコンフィグの読み込み
		/// </summary>
		/// <param name="br">BinaryReader</param>
		/// <returns>ファイルコンフィグ</returns>
		private CardFileConfig LoadFileConfig(BinaryReader br)
		{
			// Skips a 4-byte value. The strings are length-prefixed through ReadBufferByte and
			// mixed with single-byte fields, so the read order must match the file exactly.
			br.ReadUInt32();
			CardFileConfig fc = new CardFileConfig();

			fc.szMediaFolder = this.ReadBufferByte(br);
			fc.szMarkFile = this.ReadBufferByte(br);
			fc.szLanguageFile = this.ReadBufferByte(br);
			fc.szMascotFile = this.ReadBufferByte(br);
			fc.cMascotPosition = br.ReadSByte();
			fc.szSkinFile = this.ReadBufferByte(br);
			fc.szREFontName = this.ReadBufferByte(br);
			fc.nREFontSize = br.ReadByte();
			fc.szGenreName = this.ReadBufferByte(br);
			fc.szTitleName = this.ReadBufferByte(br);
			fc.szDateName1 = this.ReadBufferByte(br);
			fc.szDateName2 = this.ReadBufferByte(br);
			fc.nIsProtected = br.ReadByte();

			return fc;
		}

		/// <summary>
		/// ショートアイデアノートファイルを指定する
		/// </summary>
		/// <param name="sender">イベントソース</param>
		/// <param name="e">イベントパラメータ</param>
		private void OnClickFile(object sender, EventArgs e)
		{
			// The chosen path only goes into txtOrignFile. btnRun_Click reads it from there when a
			// run starts.
			FileDialog fd = new OpenFileDialog();
			fd.Filter = "ショートアイデアノートファイル(*.mtrx,*.sin)|*.mtrx;*.sin|Short Idea Noteファイル(*.sgo;*.six)|*.sgo;*.six|すべてのファイル|*.*";

			if (fd.ShowDialog() == DialogResult.Cancel)
			{
				return;
			}

			// 選択したファイルのフルパスを取得する
			this.txtOrignFile.Text = fd.FileName;
		}

		/// <summary>
		/// 実行ボタンを押す
		/// </summary>
		/// <param name="sender">イベントソース</param>
		/// <param name="e">イベントパラメータ</param>
		private void btnRun_Click(object sender, EventArgs e)
		{
			// A click during a run requests cancellation instead of starting a new run. The button
			// stays disabled until worker_RunWorkerCompleted turns it back on and restores its
			// label.
			if (this.worker.IsBusy)
			{
				this.btnRun.Enabled = false;
				this.worker.CancelAsync();
				return;
			}

			// Copies the control values into fields before the worker starts, because the worker
			// code reads these fields rather than the controls.
			this.mtrxfile = this.txtOrignFile.Text;
			this.exname = Path.GetFileNameWithoutExtension(this.mtrxfile);
			this.mtrxpath = this.txtEF.Text;
			this.ex1 = this.cbex1.Text.ToLower();
			this.ex2 = this.cbex2.Text.ToLower();
			this.cvtype = this.cmbDate.SelectedIndex;
			// Cancelling the output-folder dialog returns before any worker state changes, so
			// nothing runs.
			FolderBrowserDialog fd = new FolderBrowserDialog();
			if (fd.ShowDialog() == DialogResult.OK)
			{
				this.expfolder = fd.SelectedPath;
			}
			else
			{
				return;
			}

			// Output names are built by plain concatenation, so the folder needs a trailing
			// separator. For example, "D:\out\" + "notes" + "1" + ".txt" gives
			// "D:\out\notes1.txt".
			if (!this.expfolder.EndsWith(@"\"))
			{
				this.expfolder += @"\";
			}
			
			// The designer sets WorkerSupportsCancellation, which lets the CancelAsync call above
			// take effect.
			btnRun.Text = "中止";
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Lets SetLogText re-enter itself on the UI thread through Invoke.
		/// </summary>
		delegate void SetLogTextHandler(string log);

		/// <summary>
		/// log出力
		/// </summary>
		/// <param name="log">出力文字列</param>
		public void SetLogText(string log)
		{
			// Called from the worker thread. Invoke blocks the worker until the label has been
			// updated on the UI thread.
			if (this.lblLog.InvokeRequired)
			{
				this.lblLog.Invoke(new SetLogTextHandler(this.SetLogText), new object[] { log });
			}
			else
			{
				this.lblLog.Text = log;
			}
		}

		/// <summary>
		/// ワーカースレッド
		/// </summary>
		/// <param name="sender">BackgroundWorkerオブジェクト</param>
		/// <param name="e">DoWorkEventArgs</param>
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Stored so that ExportSin11 and LoadCards, which do not receive e, can still mark the
			// run as cancelled.
			this.we = e;
			FileStream fs = null;

			try
			{
				fs = new FileStream(this.mtrxfile, FileMode.Open, FileAccess.Read);
				BinaryReader br = new BinaryReader(fs);
				
				// The header is a 5-byte ASCII signature followed by a 16-bit version. The three
				// known signatures map to the internal codes 7, 6 and 5; anything else leaves 0
				// and raises the message below.
				string mainstr = Encoding.ASCII.GetString(br.ReadBytes(5));
				byte filever = 0;
				ushort ver = br.ReadUInt16();
				switch (mainstr)
				{
					case "MtrlX":
						filever = 7;
						break;
					case "SinEX":
						filever = 6;
						break;
					case "SinGO":
						filever = 5;
						break;
				}

				if (filever == 0)
				{
					throw new Exception("指定したファイルはショートアイデアノート形式のファイルではありません。");
				}
				
				// Only the code-7 signature with a version whose high byte is 9 or more takes the
				// new path. For example, ver 0x0901 gives 9, while 0x0800 gives 8 and goes to
				// LoadOldVersion.
				if (filever == 7 && (ver >> 8) >= 9)
				{
					this.LoadVersion9(e, br);
				}
				else
				{
					this.LoadOldVersion(e, filever, br);
				}
				
				this.SetLogText("カードの登録が完了しました。");
			}
			catch (Exception ex)
			{
				// Every load failure, format errors included, ends the run here with its message
				// shown in the log label. The worker therefore finishes without an error and the
				// completion handler still resets the form.
				this.SetLogText(ex.Message);
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
		}

		/// <summary>
		/// ショートアイデアノート用のjson形式出力
		/// </summary>
		/// <param name="cc">ファイルコンフィグ</param>
		/// <param name="cards">カード配列</param>
		/// <param name="ccm">出力項目数</param>
		private void ExportSin11(CardFileConfig cc, List<Card> cards, ExportCounts ccm)
		{
			// Builds the template description (the field list) first, then turns each card into a
			// dictionary whose keys line up with that list.
			this.SetLogText("データを出力しています");
			var serializer = new JavaScriptSerializer();
			
			var templateitems = new List<object>();
			var markicon = new Dictionary<string, object>();
			markicon["type"] = "icon";
			markicon["name"] = "マーク";
			// The mark image path may carry "(ef)", "(mf)" or "(cf)" prefixes. If the path is
			// empty or unreadable, the open below throws and the catch supplies the embedded
			// default image.
			string path = this.ConvertRelativePath(cc.szMarkFile, cc.szMediaFolder);
			try
			{
				// The file is opened once through Image to measure its size, then read again as
				// raw bytes for the base64 data URI.
				using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
				using (Image img = Image.FromStream(fs))
				{
					markicon["width"] = img.Width;
					markicon["height"] = img.Height;
				}

				var imgbytes = File.ReadAllBytes(path);
				string ext = Path.GetExtension(path).ToLower().TrimStart('.');
				// Only jpg or jpeg is labelled jpeg; every other extension is labelled png. For
				// example, "mark.bmp" would be embedded as "data:image/png;base64,...".
				if (ext == "jpg" || ext == "jpeg")
				{
					ext = "jpeg";
				}
				else
				{
					ext = "png";
				}

				string header = string.Format("data:image/{0};base64,", ext);
				markicon["image"] = header + Convert.ToBase64String(imgbytes);
			}
			catch
			{
				// Resourcesに組み込まれているdefault.pngを使う
				var asm = System.Reflection.Assembly.GetExecutingAssembly();
				// Falls back to the embedded resource with a fixed 32x32 size for any failure in
				// the try block, whether the file is missing or is not a readable image.
				var defstrm = asm.GetManifestResourceStream("SinConverter.Resources.default.png");
				var defbytes = new Byte[defstrm.Length];
				defstrm.Read(defbytes, 0, (int)defstrm.Length);
				defstrm.Close();
				
				markicon["width"] = 32;
				markicon["height"] = 32;
				markicon["image"] = "data:image/png;base64," + Convert.ToBase64String(defbytes);
			}

			templateitems.Add(markicon);
			
			var datetext1 = new Dictionary<string, object>();

			// ConvertType stays -1 unless some card had a date that ConvDate rejected. Both -1 and
			// 0 give a date column, 1 gives a text column and 2 gives a number column. The same
			// choice is applied to both date columns.
			switch (ccm.ConvertType)
			{
				case 1: // 文字列型。
					datetext1["type"] = "text";
					datetext1["texttype"] = 0;
					datetext1["fuzzy"] = false;
					datetext1["navigate"] = false;
					break;
				case 2: // 数値型。
					datetext1["type"] = "number";
					datetext1["digit"] = 0;
					break;
				default: // 現在の日付に変更または、西暦のみ変換
					datetext1["type"] = "date";
					datetext1["withtime"] = false;
					break;
			}

			// A blank configured date name falls back to a default label. The genre and title
			// names below are used as they are.
			datetext1["name"] = String.IsNullOrEmpty(cc.szDateName1) ? "日付１" : cc.szDateName1;
			templateitems.Add(datetext1);
			var datetext2 = new Dictionary<string, object>();
			switch (ccm.ConvertType)
			{
				case 1: // 文字列型。
					datetext2["type"] = "text";
					datetext2["texttype"] = 0;
					datetext2["fuzzy"] = false;
					datetext2["navigate"] = false;
					break;
				case 2: // 数値型。
					datetext2["type"] = "number";
					datetext2["digit"] = 0;
					break;
				default: // 現在の日付に変更または、西暦のみ変換
					datetext2["type"] = "date";
					datetext2["withtime"] = false;
					break;
			}
				
			datetext2["name"] = String.IsNullOrEmpty(cc.szDateName2) ? "日付２" : cc.szDateName2;
			templateitems.Add(datetext2);

			var genretext = new Dictionary<string, object>();
			genretext["type"] = "text";
			genretext["name"] = cc.szGenreName;
			genretext["texttype"] = 0;
			genretext["candicate"] = true;
			genretext["fuzzy"] = false;
			genretext["navigate"] = false;
			templateitems.Add(genretext);
			
			var titletext = new Dictionary<string, object>();
			titletext["type"] = "text";
			titletext["name"] = cc.szTitleName;
			titletext["texttype"] = 0;
			titletext["fuzzy"] = false;
			titletext["navigate"] = false;
			templateitems.Add(titletext);

			var bodytext = new Dictionary<string, object>();
			bodytext["type"] = "text";
			bodytext["name"] = "本文";
			// Texttype 1 is used only for the body. Every other text field uses 0.
			bodytext["texttype"] = 1;
			bodytext["fuzzy"] = true;
			bodytext["navigate"] = false;
			templateitems.Add(bodytext);

			// Adds one column per slot, up to the largest count any card produced. The order is
			// files, then mails, then links, matching the file/mail/link keys written for each
			// card. For example, cards with 2 and 3 links give three link columns.
			for (int i = 0; i < ccm.filecount; i++)
			{
				var filetext = new Dictionary<string, object>();
				filetext["type"] = "file";
				filetext["name"] = "ファイル";
				templateitems.Add(filetext);
			}

			for (int i = 0; i < ccm.mailcount; i++)
			{
				var mailtext = new Dictionary<string, object>();
				mailtext["type"] = "text";
				mailtext["name"] = "メール";
				mailtext["texttype"] = 0;
				mailtext["fuzzy"] = false;
				mailtext["navigate"] = true;
				templateitems.Add(mailtext);
			}

			for (int i = 0; i < ccm.linkcount; i++)
			{
				var linktext = new Dictionary<string, object>();
				linktext["type"] = "text";
				linktext["name"] = "リンク";
				linktext["texttype"] = 0;
				linktext["fuzzy"] = false;
				linktext["navigate"] = true;
				templateitems.Add(linktext);
			}

			// カードをdictionaryに変換し、分割単位ごとにファイルに出力する
			int count = 0;
			// The split size comes from the numeric box, which ranges from 100 to 10000. The
			// carditems array is reused for every chunk, and the progress bar's maximum is one
			// chunk.
			int splitcount = (int)this.numericUpDown1.Value;
			int fileno = 1;
			var carditems = new Dictionary<string, object>[splitcount];
			this.SetProgressMax(splitcount);
			foreach (Card card in cards)
			{
				// Checked once per card. Setting Cancel through the stored event args marks the
				// worker result as cancelled.
				if (this.worker.CancellationPending)
				{
					this.we.Cancel = true;
					return;
				}

				var dic = new Dictionary<string, object>();
				for (int i = 1; i <= 2; i++)
				{
					uint time = (i == 1) ? card.Date_First_i : card.Date_Last_i;
					// With ConvertType 2, the yyyymmdd number from ConvDate is written as it is.
					// Otherwise it is split into year, month and day by division. For example,
					// kept invalid parts 0, 13, 40 are stored as 1340 and printed as "0000/13/40".
					if (ccm.ConvertType == 2 /* 数値型 */)
					{
						dic["date" + i] = (i == 1) ? card.Date_First_i : card.Date_Last_i;
					}
					else
					{
						dic["date" + i] = string.Format("{0:0000}/{1:00}/{2:00}", time / 10000, (time / 100) % 100, time % 100);
					}
				}

				dic["mark"] = card.ImageNo;
				dic["genre"] = card.Genre;
				dic["title"] = card.Title;
				// Windows line breaks in the body are reduced to a bare line feed.
				dic["body"] = card.Body.Replace("\r\n", "\n");

				for (int i = 0; i < ccm.filecount; i++)
				{
					// A card with fewer entries than the column count gets empty strings for the
					// missing slots.
					dic["file" + (i + 1)] = i < card.newFileData.Length ? card.newFileData[i] : "";
				}

				for (int i = 0; i < ccm.mailcount; i++)
				{
					dic["mail" + (i + 1)] = i < card.newMailData.Length ? card.newMailData[i] : "";
				}

				for (int i = 0; i < ccm.linkcount; i++)
				{
					dic["link" + (i + 1)] = i < card.newLinkData.Length ? card.newLinkData[i] : "";
				}

				carditems[count] = dic;
				count++;
				// When a chunk fills, it is written as <name><fileno>.txt and the counter
				// restarts, so the next cards overwrite the array. With 250 cards and a split of
				// 100, this writes files 1 and 2 here, and file 3 with 50 cards after the loop.
				if (count == splitcount)
				{
					File.WriteAllBytes(this.expfolder + this.exname + fileno + ".txt", System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(carditems)));
					count = 0;
					fileno++;
				}

				// Progress shows the position within the current chunk and drops back to 0 after
				// each write, so it never exceeds the bar's maximum.
				this.SetProgress(count);
			}

			if (count > 0)
			{
				// The partial last chunk is copied into an array of exact length, so stale entries
				// from the previous chunk are not serialized.
				var lastitems = new Dictionary<string, object>[count];
				Array.Copy(carditems, lastitems, count);
				File.WriteAllBytes(this.expfolder + this.exname + fileno + ".txt", System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(lastitems)));
			}

			// The template is written last, as <name>.sintpl in UTF-8.
			File.WriteAllBytes(this.expfolder + this.exname + ".sintpl", System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(templateitems.ToArray())));
		}

		/// <summary>
		/// カードメディアの確認
		/// </summary>
		/// <param name="card">Cardオブジェクト</param>
		/// <param name="ccm">出力項目数</param>
		private void CheckCardMedia(Card card, ExportCounts ccm)
		{
			// Sorts the card's link slots by prefix: "http" goes to links, "mailto" to mails, and
			// "(" or a drive-letter path to files. Strings matching none of these, empty ones
			// included, are dropped.
			var linklist = new List<string>();
			var maillist = new List<string>();
			var filelist = new List<string>();
			
			for (int i = 0; i < card.MediaLinkData.Length; i++)
			{
				// Both loaders fill every slot with a string, possibly an empty one, so StartsWith
				// always has a value to test.
				string buff = card.MediaLinkData[i];
				if (buff.StartsWith("http"))
				{
					// URLの場合
					linklist.Add(buff);
				}
				else if (buff.StartsWith("mailto"))
				{
					// メールアドレス
					maillist.Add(buff);
				}
				else if (buff.StartsWith("("))
				{
					string subpath = string.Empty;
					string tmp = buff.ToLower();
					// Only an "(mf)" prefix chooses the subfolder by file extension. Other
					// prefixes go to "loc". For example, "(mf)\photo.JPG" with exname "notes"
					// becomes "pic/notes/photo.JPG", since Substring(4) strips the prefix and
					// backslashes become slashes.
					if (buff.StartsWith("(mf)"))
					{
						if (tmp.EndsWith("jpg") || tmp.EndsWith("png"))
						{
							subpath = "pic";
						}
						else if (tmp.EndsWith("mp3"))
						{
							subpath = "aud";
						}
						else if (tmp.EndsWith("mp4"))
						{
							subpath = "vid";
						}
						else
						{
							subpath = "loc";
						}
					}
					else
					{
						subpath = "loc";
					}

					filelist.Add(subpath + "/" + this.exname + buff.Substring(4).Replace('\\', '/'));
				}
				else if (buff.Length > 3 && buff.Substring(1, 2) == @":\")
				{
					string subpath;
					string tmp = buff.ToLower();
					if (tmp.StartsWith(this.ex1))
					{
						subpath = "ex1";
					}
					else if (tmp.StartsWith(this.ex2))
					{
						subpath = "ex2";
					}
					else
					{
						subpath = "ex1";
					}

					filelist.Add(subpath + "/" + this.exname + buff.Substring(2).Replace('\\', '/'));
				}
			}

			card.newFileData = filelist.ToArray();
			card.newLinkData = linklist.ToArray();
			card.newMailData = maillist.ToArray();
			// These running maxima over all cards decide how many file, link and mail columns
			// ExportSin11 emits.
			ccm.filecount = Math.Max(ccm.filecount, card.newFileData.Length);
			ccm.linkcount = Math.Max(ccm.linkcount, card.newLinkData.Length);
			ccm.mailcount = Math.Max(ccm.mailcount, card.newMailData.Length);
		}

		/// <summary>
		/// 旧バージョンのファイルをロード
		/// </summary>
		/// <param name="e">BackgroundWorkerのイベント引数</param>
		/// <param name="filever">ファイルバージョン</param>
		/// <param name="br">BinaryReader</param>
		private void LoadOldVersion(DoWorkEventArgs e, byte filever, BinaryReader br)
		{
			// Old configs are read as a fixed-size marshalled block. A protection flag of 1 stops
			// the load.
			CardFileConfig fc = this.LoadOldFileConfig(br);
			if (fc.nIsProtected == 1)
			{
				throw new Exception("このファイルは暗号化されています。パスワード保護を解除したファイルを用意してください。");
			}

			// Only code-7 files carry an extra 16-bit value and an editor config block here.
			// Reading them keeps the reader aligned with the following sections.
			if (filever == 7)
			{
				br.ReadUInt16();
				this.LoadEditorConfig(br);
			}

			// Two buffers of 16384*128 = 2,097,152 bytes are reused for every compressed and
			// uncompressed block. Each compressed size is checked against this capacity before it
			// is read.
			byte[] buf = new byte[zbufsize * 128];
			byte[] cbuf = new byte[zbufsize * 128];

			// Files with code 6 or 7 tag each section with two bytes. Code-5 files have no tags,
			// so the loop starts in "GR" and breaks after that one pass. For the tagged versions,
			// the loop ends when "MN" is read.
			string sikibetsu = "GR";
			while (true)
			{
				if (filever >= 6)
				{
					sikibetsu = Encoding.Default.GetString(br.ReadBytes(2));
				}

				if (sikibetsu == "GR")
				{
					// ジャンル一覧
					int pos, i;
					ushort slen, gnum;
					uint wzsize, zsize;
					// The genre list is a count, a compressed size and compressed data. Each entry
					// is a 16-bit byte length followed by that many UTF-16 bytes, and the walk
					// only moves past them.
					gnum = br.ReadUInt16();
					if (gnum > 0)
					{
						zsize = br.ReadUInt32();
						if (zsize > zbufsize * 128)
						{
							throw new Exception("ファイル内容に誤りがあります");
						}

						br.Read(cbuf, 0, (int)zsize);
						wzsize = zbufsize * 128;
						// zlib's uncompress takes the buffer capacity in wzsize and returns the
						// number of bytes produced in the same variable.
						int err = zlib.uncompress(buf, ref wzsize, cbuf, zsize);
						if (err != zlib.Z_OK)
						{
							throw new Exception("ファイルの展開に失敗しました");
						}

						pos = 0;
						string genrestr;
						for (i = 0; i < gnum; i++)
						{
							slen = BitConverter.ToUInt16(buf, pos);
							pos += 2;
							genrestr = System.Text.Encoding.Unicode.GetString(buf, pos, slen);
							pos += slen;
						}
					}

					if (filever != 5)
					{
						continue;
					}

					break;
				}
				else if (sikibetsu == "SY")
				{
					// Same layout as the genre list, except that each entry has one extra byte
					// between its length and its text.
					ushort sgnum = br.ReadUInt16();
					if (sgnum > 0)
					{
						uint zsize = br.ReadUInt32();
						if (zsize > zbufsize * 128)
						{
							throw new Exception("データ内容に誤りがあります。");
						}

						br.Read(cbuf, 0, (int)zsize);
						uint wzsize = zbufsize * 128;
						int err = zlib.uncompress(buf, ref wzsize, cbuf, zsize);
						if (err != zlib.Z_OK)
						{
							throw new Exception("ファイルの展開に失敗しました。");
						}

						int pos = 0;
						for (int i = 0; i < sgnum; i++)
						{
							ushort slen = BitConverter.ToUInt16(buf, pos);
							pos += 2;
							byte kbn = buf[pos];
							pos += 1;
							string sginame = System.Text.Encoding.Unicode.GetString(buf, pos, slen);
							pos += slen;
						}
					}
				}
				else if (sikibetsu == "ST")
				{
					// The start text is one compressed block decoded as UTF-16 over exactly the
					// decompressed length.
					uint zsize = br.ReadUInt32();
					if (zsize > zbufsize * 128)
					{
						throw new Exception("ファイル内容に誤りがあります");
					}

					br.Read(cbuf, 0, (int)zsize);
					uint wzsize = zbufsize * 128;
					var err = zlib.uncompress(buf, ref wzsize, cbuf, zsize);
					if (err != zlib.Z_OK)
					{
						throw new Exception("ファイルの展開に失敗しました。");
					}

					string starttext = System.Text.Encoding.Unicode.GetString(buf, 0, (int)wzsize);
				}
				else if (sikibetsu == "MN")
				{
					// "MN" ends the header sections. The card blocks follow right after it.
					break;
				}
			}

			var cards = new List<Card>();
			var ccm = new ExportCounts();
			int icard = 1; // カードに登録番号がないので、つけておく
			// Card data is a run of blocks, each a 32-bit compressed size then that many bytes.
			// The loop stops when a block comes up short or the stream reaches its end, checked
			// after each block.
			uint szb = br.ReadUInt32();
			for (; br.Read(cbuf, 0, (int)szb) == szb; szb = br.ReadUInt32())
			{
				if (this.worker.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				uint wzsize = zbufsize * 128;
				int err = zlib.uncompress(buf, ref wzsize, cbuf, szb);
				if (err != zlib.Z_OK)
				{
					throw new Exception("ファイルの展開に失敗しました。");
				}

				int pos = 0;
				int osize = 0;

				// One decompressed block holds several cards back to back. osize counts the bytes
				// consumed, including each 2-byte length prefix, until it reaches the decompressed
				// size.
				while (osize < wzsize)
				{
					Card writeCard = new Card();
					ushort slen = BitConverter.ToUInt16(buf, pos);
					pos += 2;
					// Trim('\0') removes NUL padding that may be stored inside the counted bytes.
					writeCard.Genre = Encoding.Unicode.GetString(buf, pos, slen).Trim('\0');
					pos += slen;
					osize += slen + 2;

					slen = BitConverter.ToUInt16(buf, pos);
					pos += 2;
					writeCard.Title = Encoding.Unicode.GetString(buf, pos, slen).Trim('\0');
					pos += slen;
					osize += slen + 2;

					slen = BitConverter.ToUInt16(buf, pos);
					pos += 2;
					writeCard.Body = Encoding.Unicode.GetString(buf, pos, slen).Trim('\0');
					pos += slen;
					osize += slen + 2;

					// Code-5 cards store six link slots. Non-empty ones are moved to the front and
					// the rest become empty strings, so slots "", A, "", B give [A, B, "", "", "",
					// ""].
					if (filever == 5)
					{
						// SinGO
						string tmpStr;
						int tmpLen;
						int tmp = 0;
						int order = 0;
						writeCard.MediaLinkData = new string[6];
						for (tmp = 0; tmp < 6; tmp++)
						{ // 昔は６にリンクを登録できた
							tmpLen = BitConverter.ToUInt16(buf, pos);
							pos += 2;
							tmpStr = Encoding.Unicode.GetString(buf, pos, tmpLen).Trim('\0');
							pos += tmpLen;
							if (!String.IsNullOrEmpty(tmpStr))
							{
								writeCard.MediaLinkData[order] = tmpStr;
								order++;
							}

							osize += tmpLen + 2;
						}

						tmp = order;
						for (; tmp < 6; tmp++)
						{
							writeCard.MediaLinkData[tmp] = string.Empty;
						}
					}
					else
					{
						// Other old versions store exactly five length-prefixed link strings,
						// written into the Card's default five-slot array.
						for (int i = 0; i < 5; i++)
						{
							slen = BitConverter.ToUInt16(buf, pos);
							pos += 2;
							writeCard.MediaLinkData[i] = Encoding.Unicode.GetString(buf, pos, slen).Trim('\0');
							pos += slen;
							osize += slen + 2;
						}
					}

					// Each card ends with 9 fixed bytes: a mark byte and two 32-bit packed dates,
					// counted together in osize below.
					writeCard.ImageNo = buf[pos];
					pos += 1;

					writeCard.Date_First_i = BitConverter.ToUInt32(buf, pos);
					pos += 4;

					writeCard.Date_Last_i = BitConverter.ToUInt32(buf, pos);
					pos += 4;

					// Both dates are always converted, even if the first one fails. Any failure
					// sets ConvertType to the user's choice, which then governs how every card's
					// dates are exported.
					var c1 = this.ConvDate(ref writeCard.Date_First_i);
					var c2 = this.ConvDate(ref writeCard.Date_Last_i);
					if (!c1 || !c2)
					{
						ccm.ConvertType = this.cvtype;
					}

					osize += 1 + 4 + 4;

					this.CheckCardMedia(writeCard, ccm);
					cards.Add(writeCard);
					++icard;
				}

				if (br.BaseStream.Position == br.BaseStream.Length)
				{
					break;
				}
			}

			this.ExportSin11(fc, cards, ccm);
		}

		/// <summary>
		/// 日付を年月日の数値に変換する。
		/// </summary>
		/// <param name="date">変換対象の日付</param>
		/// <returns>変換できるかどうか</returns>
		private bool ConvDate(ref uint date)
		{
			DateTime dt;
			var bol = true;
			// The packed date holds the year in the high 16 bits, the month in bits 8-15 and the
			// day in the low byte. For example, 0x00000D28 gives year 0, month 13 and day 40.
			int y = (int)(date >> 16);
			int mm = (int)(date >> 8) & 0xff;
			int dd = (int)date & 0xff;
			try
			{
				// DateTime rejects out-of-range parts, such as year 0 or month 13, by throwing,
				// which sends control to the fallback.
				dt = new DateTime(y, mm, dd);
				date = (uint)(dt.Year * 10000 + dt.Month * 100 + dt.Day);
			}
			catch (Exception)
			{
				bol = false;
				
				// Choice 0 replaces the date with today's yyyymmdd. Other choices keep the raw
				// parts in decimal form, so 0, 13, 40 becomes 1340. The method returns false
				// either way.
				if (this.cvtype == 0)
				{
					dt = DateTime.Now;
					date = (uint)(dt.Year * 10000 + dt.Month * 100 + dt.Day);
				}
				else
				{
					date = (uint)(y * 10000 + mm * 100 + dd);
				}
			}

			return bol;
		}

		/// <summary>
		/// 版数９をロード
		/// </summary>
		/// <param name="e">BackgroundWorkerのイベント引数</param>
		/// <param name="br">BinaryReader</param>
		private void LoadVersion9(DoWorkEventArgs e, BinaryReader br)
		{
			// 展開開始
			z_stream zs = new z_stream();
			// One inflate stream serves every section. inflateReset prepares it for each block,
			// and the finally below releases it even when parsing throws.
			zlib.inflateInit(ref zs);

			List<Card> cards = null;
			CardFileConfig fc = null;
			var ccm = new ExportCounts();
			
			try
			{
				// メインループ開始
				long fsize = br.BaseStream.Length;
				string mediapath = null;
				do
				{
					// Sections start with a 2-byte tag. "FC", "EC", "ST" and "MN" are parsed. Any
					// other tag is followed by a 32-bit length and is skipped by seeking past it.
					string buf = System.Text.Encoding.ASCII.GetString(br.ReadBytes(2));
					if (buf == "FC")
					{
						// 「ファイルコンフィグ」のパース
						fc = this.LoadFileConfig(br);

						// Unlike the old path, any nonzero protection flag stops the load here.
						if (fc.nIsProtected != 0)
						{
							throw new Exception("このファイルは暗号化されています。パスワード保護を解除したファイルを用意してください。");
						}
					
						mediapath = fc.szMediaFolder;
					}
					else if (buf == "EC")
					{
						// 「エディタのコンフィグファイル」のパース
						this.LoadEditorConfig(br);
					}
					else if (buf == "ST")
					{
						// 「開始文」のパース
						this.LoadStartText(ref zs, br);
					}
					else if (buf == "MN")
					{
						// 「カード一覧」のパース
						cards = this.LoadCards(ref zs, br, mediapath, ccm);
					}
					else
					{
						uint size = br.ReadUInt32();
						br.BaseStream.Seek(size, SeekOrigin.Current);
					}
				}
				while (!e.Cancel && !this.worker.CancellationPending && br.BaseStream.Position < fsize);
			}
			finally
			{
				zlib.inflateEnd(ref zs);
			}

			// Export needs both a parsed config and a card list. LoadCards returns null on
			// cancellation, so a cancelled run writes nothing.
			if (fc != null && cards != null)
			{
				this.ExportSin11(fc, cards, ccm);
			}
		}

		/// <summary>
		/// 相対パス変換
		/// </summary>
		/// <param name="path">path</param>
		/// <param name="mediafolder">mediafolder</param>
		/// <returns>変換後のパス</returns>
		private string ConvertRelativePath(string path, string mediafolder)
		{
			// Expands 4-character prefixes repeatedly, because the value substituted in can start
			// with a prefix too. For example, "(mf)\mark.png" with media folder "(cf)\media\"
			// first becomes "(cf)\media\mark.png" and then "<source file folder>\media\mark.png".
			if (string.IsNullOrEmpty(path))
			{
				return string.Empty;
			}

			while (!string.IsNullOrEmpty(path) && path[0] == '(')
			{
				string selfstr = path.Substring(0, 4);
				if (selfstr == "(ef)")
				{
					selfstr = Path.GetDirectoryName(this.mtrxpath);
				}
				else if (selfstr == "(mf)")
				{
					selfstr = mediafolder;
				}
				else if (selfstr == "(cf)")
				{
					selfstr = Path.GetDirectoryName(this.mtrxfile);
				}
				else
				{
					// Any other parenthesised prefix stops the expansion and returns the path as
					// it stands at that point.
					return path; // ありえないので、そのまま返す
				}

				// Trimming the trailing separator avoids a doubled backslash when the rest of the
				// path, which starts with "\", is appended.
				selfstr = selfstr.TrimEnd(System.IO.Path.DirectorySeparatorChar);
				path = selfstr + path.Substring(4);
			}
			
			return path;
		}

		/// <summary>
		/// バッファーから文字列を取り出す
		/// </summary>
		/// <param name="br">BinaryReader</param>
		/// <returns>テキスト</returns>
		private string ReadBufferByte(BinaryReader br)
		{
			// The length byte counts UTF-16 characters, so 5 means 10 bytes, and a string holds at
			// most 255 characters.
			int byteLength = br.ReadByte() * 2;
			return Encoding.Unicode.GetString(br.ReadBytes(byteLength));
		}

		/// <summary>
		/// カードの文字列取り出し
		/// </summary>
		/// <param name="bsize">文字列長</param>
		/// <param name="p">文字列の仕舞われている位置</param>
		/// <returns>文字列</returns>
		private unsafe string GetCardString(uint bsize, ref byte* p)
		{
			// bsize counts characters. The copy takes bsize*2 bytes and moves the caller's pointer
			// past them, so consecutive calls walk the card record.
			uint byte_size = bsize * 2;
			byte[] cs = new byte[byte_size];

			fixed (byte* r = cs)
			{
				zlib.CopyMemory(r, p, byte_size);
			}
			
			p += byte_size;

			return Encoding.Unicode.GetString(cs);
		}

		/// <summary>
		/// カードを取り出し
		/// </summary>
		/// <param name="cardbuf">カードバッファー</param>
		/// <returns>カード</returns>
		private unsafe Card GetCard(byte* cardbuf)
		{
			// The record layout is a 1-byte genre length and genre, a 1-byte title length and
			// title, a 2-byte body length and body, five links each with a 1-byte length, a mark
			// byte and two 32-bit dates. All lengths count UTF-16 characters.
			byte* p = cardbuf;

			byte u8;
			zlib.CopyMemory(&u8, p, 1);
			p += 1;
			Card card = new Card();

			// ジャンルの分を取り出す
			card.Genre = this.GetCardString(u8, ref p);

			// タイトルの分を取り出す
			zlib.CopyMemory(&u8, p, 1);
			p += 1;
			card.Title = this.GetCardString(u8, ref p);

			// 本文を取り出す
			ushort lentxt;
			zlib.CopyMemory(&lentxt, p, 2);
			p += 2;
			card.Body = this.GetCardString(lentxt, ref p);

			// メディアリンク配列の取り出し
			for (int l = 0; l < 5; l++)
			{
				zlib.CopyMemory(&u8, p, 1);
				p += 1;
				card.MediaLinkData[l] = this.GetCardString(u8, ref p);
			}

			// マーク
			byte mrknum;
			zlib.CopyMemory(&mrknum, p, 1);
			p += 1;
			card.ImageNo = mrknum;

			// 日付1
			uint dtv;
			zlib.CopyMemory(&dtv, p, 4);
			p += 4;
			card.Date_First_i = dtv;

			// 日付2
			zlib.CopyMemory(&dtv, p, 4);
			p += 4;
			card.Date_Last_i = dtv;

			return card;
		}

		/// <summary>
		/// カード一覧のロード
		/// </summary>
		/// <param name="zs">z_stream</param>
		/// <param name="br">BinaryReader</param>
		/// <param name="mediapath">メディアフォルダ</param>
		/// <param name="ccm">出力項目数</param>
		/// <returns>カード一覧</returns>
		private unsafe List<Card> LoadCards(ref z_stream zs, BinaryReader br, string mediapath, ExportCounts ccm)
		{
			var cards = new List<Card>();
			// A 32-bit section length fixes where the card list ends. Each block inside holds a
			// 32-bit compressed size, a 32-bit decompressed size, the compressed bytes and exactly
			// one card.
			long end = br.ReadUInt32() + br.BaseStream.Position;
			while (br.BaseStream.Position < end)
			{
				if (this.worker.CancellationPending)
				{
					this.we.Cancel = true;
					// Returning null makes LoadVersion9 skip the export, and the stored Cancel
					// flag ends its section loop.
					return null;
				}

				uint zsize = br.ReadUInt32();
				uint csize = br.ReadUInt32();
				byte[] cbuf = br.ReadBytes((int)zsize);
				byte[] buf = new byte[csize];

				zlib.inflateReset(ref zs);
				zs.avail_in = zsize;
				zs.avail_out = csize;
				// The buffers stay pinned only inside this block, so inflating and parsing the
				// card both have to happen here while zs points into them.
				fixed (byte* pointer_in = cbuf, pointer_out = buf)
				{
					zs.next_in = pointer_in;
					zs.next_out = pointer_out;

					zlib.inflate(ref zs, zlib.Z_NO_FLUSH);
					Card card = this.GetCard(pointer_out);

					var c1 = this.ConvDate(ref card.Date_First_i);
					var c2 = this.ConvDate(ref card.Date_Last_i);
					if (!c1 || !c2)
					{
						ccm.ConvertType = this.cvtype;
					}

					this.CheckCardMedia(card, ccm);
					cards.Add(card);
				}
			}

			return cards;
		}

		/// <summary>
		/// Shared by SetProgressMax and SetProgress, so each can re-enter itself on the UI thread.
		/// </summary>
		delegate void SetIntHandler(int n);

		private void SetProgressMax(int m)
		{
			if (this.pgb.InvokeRequired)
			{
				this.pgb.Invoke(new SetIntHandler(this.SetProgressMax), new object[] { m });
			}
			else
			{
				this.pgb.Maximum = m;
			}
		}

		private void SetProgress(int v)
		{
			if (this.pgb.InvokeRequired)
			{
				this.pgb.Invoke(new SetIntHandler(this.SetProgress), new object[] { v });
			}
			else
			{
				this.pgb.Value = v;
			}
		}

		/// <summary>
		/// 開始文のロード
		/// </summary>
		/// <param name="br">BinaryReader</param>
		/// <returns>開始文のロード</returns>
		private unsafe string LoadStartText(ref z_stream zs, BinaryReader br)
		{
			// The section length includes the 2-byte character count read next, so 2 is subtracted
			// to get the compressed length. For example, a length of 102 with a count of 300 means
			// 100 compressed bytes inflating into a 600-byte buffer.
			uint ssize = br.ReadUInt32();
			ushort wzsize = br.ReadUInt16();
			ssize -= 2;
			byte[] cbuf = br.ReadBytes((int)ssize);
			byte[] buf = new byte[wzsize * 2];

			zlib.inflateReset(ref zs);
			zs.avail_in = (uint)cbuf.Length;
			zs.avail_out = (uint)buf.Length;
			fixed (byte* pointer_in = cbuf, pointer_out = buf)
			{
				zs.next_in = pointer_in;
				zs.next_out = pointer_out;

				zlib.inflate(ref zs, zlib.Z_NO_FLUSH);
			}

			return Encoding.Unicode.GetString(buf);
		}

		/// <summary>
		/// ワーカースレッドの進捗状況が報告されました
		/// </summary>
		/// <param name="sender">このイベントを送信したソース</param>
		/// <param name="e">バックグラウンド処理の進捗変更に関する情報</param>
		private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		/// <summary>
		/// Runs on the UI thread after DoWork ends, whether it finished, failed or was cancelled,
		/// and puts the bar and button back to their idle state.
		/// </summary>
		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.pgb.Value = 0;
			this.btnRun.Text = "実行";
			this.btnRun.Enabled = true;
		}

		/// <summary>
		/// ドラッグオーバーのイベント
		/// </summary>
		/// <param name="sender">オブジェクト</param>
		/// <param name="e">イベント引数</param>
		private void OnDragEnter(object sender, DragEventArgs e)
		{
			// Only file drops get the Copy effect. Other data keeps the default effect, so the
			// drop is refused.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effect = DragDropEffects.Copy;
			}
		}

		/// <summary>
		/// ドラッグアンドドロップ
		/// </summary>
		/// <param name="sender">イベントソース</param>
		/// <param name="e">イベントパラメータ</param>
		private void OnDragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Only the first dropped path is taken. The sender's text box receives it, and the
				// designer wires this handler to txtOrignFile.
				TextBox txtbox = sender as TextBox;
				txtbox.Text = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
			}
		}

		/// <summary>
		/// （ef）フォルダの指定
		/// </summary>
		/// <param name="sender">イベントソース</param>
		/// <param name="e">イベントパラメータ</param>
		private void btnEF_Click(object sender, EventArgs e)
		{
			FolderBrowserDialog fd = new FolderBrowserDialog();
			
			if (fd.ShowDialog() == DialogResult.OK)
			{
				this.txtEF.Text = fd.SelectedPath;
				// The trailing separator makes Path.GetDirectoryName in ConvertRelativePath return
				// this folder itself. For example, "D:\app\" yields "D:\app", while the default
				// executable path yields its containing folder.
				if (!this.txtEF.Text.EndsWith(@"\"))
				{
					this.txtEF.Text += @"\";
				}
			}
		}
	}
}
