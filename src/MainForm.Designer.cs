namespace SinConverter
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	
	/// <summary>
	/// MainFormのパーシャルクラス
	/// </summary>
	public partial class MainForm
	{
		/// <summary>
		/// 必要なデザイナ変数
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// ラベル
		/// </summary>
		private System.Windows.Forms.Label label1;

		/// <summary>
		/// 変換元のファイルの置き場
		/// </summary>
		private System.Windows.Forms.TextBox txtOrignFile;

		/// <summary>
		/// 変換元のファイルを選択
		/// </summary>
		private System.Windows.Forms.Button btnOriginFile;

		/// <summary>
		/// 実行ボタン
		/// </summary>
		private System.Windows.Forms.Button btnRun;

		/// <summary>
		/// プログレスバー
		/// </summary>
		private System.Windows.Forms.ProgressBar pgb;

		/// <summary>
		/// ログを出力するラベル
		/// </summary>
		private System.Windows.Forms.Label lblLog;

		/// <summary>
		/// 子スレッドを作成するためのクラス
		/// </summary>
		private System.ComponentModel.BackgroundWorker worker;

		/// <summary>
		/// （ef）フォルダ
		/// </summary>
		private System.Windows.Forms.Label lblEF;

		/// <summary>
		/// （ef）フォルダ
		/// </summary>
		private System.Windows.Forms.TextBox txtEF;

		/// <summary>
		/// （ef）フォルダ参照
		/// </summary>
		private System.Windows.Forms.Button btnEF;

		/// <summary>
		/// 分割単位
		/// </summary>
		private System.Windows.Forms.Label label2;

		/// <summary>
		/// 分割単位
		/// </summary>
		private System.Windows.Forms.NumericUpDown numericUpDown1;

		/// <summary>
		/// 外部ドライブ１
		/// </summary>
		private System.Windows.Forms.Label label3;

		/// <summary>
		/// 外部ドライブ２
		/// </summary>
		private System.Windows.Forms.Label label4;

		/// <summary>
		/// 外部ドライブ１
		/// </summary>
		private System.Windows.Forms.ComboBox cbex1;

		/// <summary>
		/// 外部ドライブ２
		/// </summary>
		private System.Windows.Forms.ComboBox cbex2;

		/// <summary>
		/// 不正な日付だった場合
		/// </summary>
		private System.Windows.Forms.Label label5;

		/// <summary>
		/// 不正な日付だった場合
		/// </summary>
		private System.Windows.Forms.ComboBox cmbDate;

		/// <summary>
		/// リソースを破棄します
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合 true。それ以外の場合は false </param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Form1 デザイン
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.txtOrignFile = new System.Windows.Forms.TextBox();
			this.btnOriginFile = new System.Windows.Forms.Button();
			this.btnRun = new System.Windows.Forms.Button();
			this.pgb = new System.Windows.Forms.ProgressBar();
			this.lblLog = new System.Windows.Forms.Label();
			this.worker = new System.ComponentModel.BackgroundWorker();
			this.lblEF = new System.Windows.Forms.Label();
			this.txtEF = new System.Windows.Forms.TextBox();
			this.btnEF = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.cbex1 = new System.Windows.Forms.ComboBox();
			this.cbex2 = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.cmbDate = new System.Windows.Forms.ComboBox();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 30);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(120, 20);
			this.label1.TabIndex = 3;
			this.label1.Text = "変換元のファイル";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtOrignFile
			// 
			this.txtOrignFile.AllowDrop = true;
			this.txtOrignFile.Location = new System.Drawing.Point(130, 30);
			this.txtOrignFile.Name = "txtOrignFile";
			this.txtOrignFile.Size = new System.Drawing.Size(340, 19);
			this.txtOrignFile.TabIndex = 4;
			this.txtOrignFile.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnDragDrop);
			this.txtOrignFile.DragEnter += new System.Windows.Forms.DragEventHandler(this.OnDragEnter);
			// 
			// btnOriginFile
			// 
			this.btnOriginFile.Location = new System.Drawing.Point(470, 30);
			this.btnOriginFile.Name = "btnOriginFile";
			this.btnOriginFile.Size = new System.Drawing.Size(30, 20);
			this.btnOriginFile.TabIndex = 5;
			this.btnOriginFile.Text = "...";
			this.btnOriginFile.UseVisualStyleBackColor = true;
			this.btnOriginFile.Click += new System.EventHandler(this.OnClickFile);
			// 
			// btnRun
			// 
			this.btnRun.Location = new System.Drawing.Point(370, 100);
			this.btnRun.Name = "btnRun";
			this.btnRun.Size = new System.Drawing.Size(130, 20);
			this.btnRun.TabIndex = 15;
			this.btnRun.Text = "実行";
			this.btnRun.UseVisualStyleBackColor = true;
			this.btnRun.Click += new System.EventHandler(this.btnRun_Click);
			// 
			// pgb
			// 
			this.pgb.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pgb.Location = new System.Drawing.Point(0, 121);
			this.pgb.Name = "pgb";
			this.pgb.Size = new System.Drawing.Size(510, 10);
			this.pgb.TabIndex = 16;
			// 
			// lblLog
			// 
			this.lblLog.Location = new System.Drawing.Point(10, 100);
			this.lblLog.Name = "lblLog";
			this.lblLog.Size = new System.Drawing.Size(360, 20);
			this.lblLog.TabIndex = 14;
			this.lblLog.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// worker
			// 
			this.worker.WorkerSupportsCancellation = true;
			this.worker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.worker_DoWork);
			this.worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.worker_ProgressChanged);
			this.worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
			// 
			// lblEF
			// 
			this.lblEF.Location = new System.Drawing.Point(10, 10);
			this.lblEF.Name = "lblEF";
			this.lblEF.Size = new System.Drawing.Size(120, 20);
			this.lblEF.TabIndex = 17;
			this.lblEF.Text = "(ef)フォルダ";
			this.lblEF.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtEF
			// 
			this.txtEF.Location = new System.Drawing.Point(130, 10);
			this.txtEF.Name = "txtEF";
			this.txtEF.Size = new System.Drawing.Size(340, 19);
			this.txtEF.TabIndex = 18;
			// 
			// btnEF
			// 
			this.btnEF.Location = new System.Drawing.Point(470, 10);
			this.btnEF.Name = "btnEF";
			this.btnEF.Size = new System.Drawing.Size(30, 20);
			this.btnEF.TabIndex = 19;
			this.btnEF.Text = "...";
			this.btnEF.UseVisualStyleBackColor = true;
			this.btnEF.Click += new System.EventHandler(this.btnEF_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 50);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 20);
			this.label2.TabIndex = 20;
			this.label2.Text = "分割単位";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.numericUpDown1.Location = new System.Drawing.Point(130, 50);
			this.numericUpDown1.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
			this.numericUpDown1.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.Size = new System.Drawing.Size(70, 19);
			this.numericUpDown1.TabIndex = 21;
			this.numericUpDown1.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numericUpDown1.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(210, 50);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(90, 20);
			this.label3.TabIndex = 22;
			this.label3.Text = "外部ドライブ1";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(360, 50);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(90, 20);
			this.label4.TabIndex = 23;
			this.label4.Text = "外部ドライブ２";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbex1
			// 
			this.cbex1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbex1.FormattingEnabled = true;
			this.cbex1.Location = new System.Drawing.Point(300, 50);
			this.cbex1.Name = "cbex1";
			this.cbex1.Size = new System.Drawing.Size(50, 20);
			this.cbex1.TabIndex = 24;
			// 
			// cbex2
			// 
			this.cbex2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbex2.FormattingEnabled = true;
			this.cbex2.Location = new System.Drawing.Point(450, 50);
			this.cbex2.Name = "cbex2";
			this.cbex2.Size = new System.Drawing.Size(50, 20);
			this.cbex2.TabIndex = 25;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(10, 70);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(220, 20);
			this.label5.TabIndex = 26;
			this.label5.Text = "西暦ではない日付が含まれる場合";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cmbDate
			// 
			this.cmbDate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbDate.FormattingEnabled = true;
			this.cmbDate.Items.AddRange(new object[] {
            "現在の日付に変更",
            "文字列型に変換",
            "数値型に変換"});
			this.cmbDate.Location = new System.Drawing.Point(230, 70);
			this.cmbDate.Name = "cmbDate";
			this.cmbDate.Size = new System.Drawing.Size(121, 20);
			this.cmbDate.TabIndex = 27;
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(510, 131);
			this.Controls.Add(this.cmbDate);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.cbex2);
			this.Controls.Add(this.cbex1);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnEF);
			this.Controls.Add(this.txtEF);
			this.Controls.Add(this.lblEF);
			this.Controls.Add(this.lblLog);
			this.Controls.Add(this.pgb);
			this.Controls.Add(this.btnRun);
			this.Controls.Add(this.btnOriginFile);
			this.Controls.Add(this.txtOrignFile);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ショートアイデアノート JSONエクスポーター";
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// エディタのコンフィグファイル
		/// </summary>
		private class TextEditorConfig
		{
			/// <summary>
			/// ガイドフラグ
			/// </summary>
			public byte guideflag;

			/// <summary>
			/// 垂直文字列フラグ
			/// </summary>
			public byte vcharflag;

			/// <summary>
			/// 文字色
			/// </summary>
			public uint charcolor;

			/// <summary>
			/// 背景色
			/// </summary>
			public uint bgcolor;

			/// <summary>
			/// 前景色
			/// </summary>
			public uint fgcolor;

			/// <summary>
			/// 引用色
			/// </summary>
			public uint clinecolor;

			/// <summary>
			/// wordwrap
			/// </summary>
			public byte wordwrap;

			/// <summary>
			/// タブ文字参照ワード
			/// </summary>
			public sbyte tabnumber;
		}

		/// <summary>
		/// カードファイルの全般設定
		/// </summary>
		private class CardFileConfig
		{
			/// <summary>
			/// メディアフォルダ
			/// </summary>
			public string szMediaFolder;

			/// <summary>
			/// マークファイル
			/// </summary>
			public string szMarkFile;

			/// <summary>
			/// ランゲージファイル
			/// </summary>
			public string szLanguageFile;

			/// <summary>
			/// マスコットファイル
			/// </summary>
			public string szMascotFile;

			/// <summary>
			/// マスコット位置
			/// </summary>
			public sbyte cMascotPosition;

			/// <summary>
			/// スキンファイル
			/// </summary>
			public string szSkinFile;

			/// <summary>
			/// フォントネーム
			/// </summary>
			public string szREFontName;

			/// <summary>
			/// フォントサイズ
			/// </summary>
			public byte nREFontSize;

			/// <summary>
			/// ジャンル名
			/// </summary>
			public string szGenreName;

			/// <summary>
			/// タイトル名
			/// </summary>
			public string szTitleName;

			/// <summary>
			/// 日付１名
			/// </summary>
			public string szDateName1;

			/// <summary>
			/// 日付２名
			/// </summary>
			public string szDateName2;

			/// <summary>
			/// パスワード情報
			/// </summary>
			public byte nIsProtected;
		}
		
		/// <summary>
		/// カードファイルの全般設定(ver0-8)
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
		private struct OldCardFileConfig
		{
			/// <summary>
			/// メディアフォルダ
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string szMediaFolder;

			/// <summary>
			/// マークファイル
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string szMarkFile;

			/// <summary>
			/// ランゲージファイル
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string szLanguageFile;
			
			/// <summary>
			/// マスコットファイル
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string szMascotFile;
			
			/// <summary>
			/// マスコット位置
			/// </summary>
			public sbyte cMascotPosition;
			
			/// <summary>
			/// スキンファイル
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string szSkinFile;
			
			/// <summary>
			/// 本文フォント名
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
			public string szREFontName;

			/// <summary>
			/// 本文フォントサイズ
			/// </summary>
			public byte nREFontSize;

			/// <summary>
			/// 追加ジャンル名
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
			public string szGenreName;

			/// <summary>
			/// 追加タイトル名
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
			public string szTitleName;

			/// <summary>
			/// 追加日付名１
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
			public string szDateName1;

			/// <summary>
			/// 追加日付名２
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
			public string szDateName2;

			/// <summary>
			/// 保護されているかどうか
			/// </summary>
			public byte nIsProtected;
		}

		/// <summary>
		/// カードデータ
		/// </summary>
		private class Card
		{
			/// <summary>
			/// 日付１
			/// </summary>
			public uint Date_First_i;

			/// <summary>
			/// 日付２
			/// </summary>
			public uint Date_Last_i;

			/// <summary>
			/// マーク
			/// </summary>
			public byte ImageNo;
			
			/// <summary>
			/// ジャンル
			/// </summary>
			public string Genre;
			
			/// <summary>
			/// タイトル
			/// </summary>
			public string Title;
			
			/// <summary>
			/// 本文
			/// </summary>
			public string Body;

			/// <summary>
			/// メディアリンク
			/// </summary>
			public string[] MediaLinkData = new string[5];

			/// <summary>
			/// 変換後のリンク
			/// </summary>
			public string[] newLinkData;

			/// <summary>
			/// 変換後のメールアドレス
			/// </summary>
			public string[] newMailData;

			/// <summary>
			/// 変換後のファイル
			/// </summary>
			public string[] newFileData;
		}

		/// <summary>
		/// 出力項目数
		/// </summary>
		private class ExportCounts
		{
			/// <summary>
			/// ファイル数
			/// </summary>
			public int filecount;

			/// <summary>
			/// URL数
			/// </summary>
			public int linkcount;

			/// <summary>
			/// メールアドレス数
			/// </summary>
			public int mailcount;

			/// <summary>
			/// 不正な日付の取り扱い
			/// </summary>
			public int ConvertType = -1;
		}
	}
}
