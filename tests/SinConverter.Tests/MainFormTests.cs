/*
 * Drives MainForm through reflection. Each test writes a generated card file into its own temp
 * folder, and Prepare sets the private fields the run button would set. Convert then calls
 * worker_DoWork synchronously, and Cards reads the JSON it wrote to the out folder. The outputs
 * checked are NAME1.txt, NAME2.txt and so on, holding card objects, NAME.sintpl describing the
 * columns, and the text of the log label. Field, Set and Call look up MainForm members by name, so
 * renaming one breaks these tests at run time, not at compile time. xUnit makes a new instance per
 * test: the constructor creates the folder, and Dispose deletes it along with the form.
 */
namespace SinConverter.Tests
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Threading;
	using System.Web.Script.Serialization;
	using System.Windows.Forms;
	using Xunit;

	/// <summary>
	/// MainFormのジョブのテスト
	/// </summary>
	public class MainFormTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "sinconv-" + Guid.NewGuid().ToString("N"));

		private readonly MainForm form = new MainForm();

		public MainFormTests()
		{
			// Prepare points expfolder here, so this folder must exist before any conversion runs.
			Directory.CreateDirectory(Path.Combine(this.dir, "out"));
		}

		public void Dispose()
		{
			this.form.Dispose();
			Directory.Delete(this.dir, true);
		}

		[Fact]
		public void Start_OpensWindowWithDefaults()
		{
			Form shown = null;
			// Runs the assembly's entry point on its own STA thread, as Windows Forms requires,
			// then polls for up to 200 × 50 ms for a MainForm other than this test's own.
			var t = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			for (int i = 0; i < 200 && shown == null; i++)
			{
				Thread.Sleep(50);
				shown = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f != this.form);
			}

			Assert.NotNull(shown);
			string[] drives = Directory.GetLogicalDrives();
			// Controls must be touched on the thread that owns the form; Close ends
			// Application.Run there, so the thread can be joined.
			shown.Invoke(new Action(() =>
			{
				Assert.Equal(0, Field<ComboBox>(shown, "cmbDate").SelectedIndex);
				Assert.Equal(@"C:\Program Files\ShortIdeaNote\ShortIdeaNote.exe", Field<TextBox>(shown, "txtEF").Text);
				foreach (var name in new[] { "cbex1", "cbex2" })
				{
					Assert.Equal(drives, Field<ComboBox>(shown, name).Items.Cast<string>());
					Assert.Equal(drives[0], Field<ComboBox>(shown, name).Text);
				}

				shown.Close();
			}));
			Assert.True(t.Join(10000));
		}

		[Fact]
		public void Version9_ConvertsCardsAndTemplate()
		{
			var cards = new[]
			{
				new TestCard { Genre = "仕事", Title = "一枚目", Body = "行1\r\n行2", Mark = 2 },
				new TestCard { Genre = "趣味", Title = "二枚目", Body = "本文", Mark = 5, Date1 = TestCard.Date(1999, 12, 31) },
			};
			// A protect byte of 0 and an empty mark file name give an unprotected file that uses
			// the built-in icon.
			this.Convert(CardFile.Version9("", 0, cards));

			var written = this.Cards("NAME1.txt");
			Assert.Equal(new[] { "仕事", "趣味" }, written.Select(c => c["genre"]));
			Assert.Equal(new[] { "一枚目", "二枚目" }, written.Select(c => c["title"]));
			// CRLF in the body comes out as LF.
			Assert.Equal(new[] { "行1\n行2", "本文" }, written.Select(c => c["body"]));
			Assert.Equal(new[] { "2020/01/02", "1999/12/31" }, written.Select(c => c["date1"]));
			Assert.Equal("2021/12/31", written[1]["date2"]);
			// JavaScriptSerializer returns JSON numbers as int, so the expected values are boxed
			// ints.
			Assert.Equal(new object[] { 2, 5 }, written.Select(c => c["mark"]));
			Assert.False(File.Exists(this.Out("NAME2.txt")));

			var items = this.Cards("NAME.sintpl");
			// The template lists the mark icon, the two dates, then genre, title and body; with
			// every link empty, no link or mail columns are added.
			Assert.Equal(new[] { "icon", "date", "date", "text", "text", "text" }, items.Select(c => c["type"]));
			Assert.Equal(new[] { "マーク", "作成日", "更新日", "ジャンル", "題名", "本文" }, items.Select(c => c["name"]));
			Assert.Equal("カードの登録が完了しました。", Field<Label>(this.form, "lblLog").Text);

			// マークファイルが読めないときは組み込みのdefault.png
			var res = typeof(MainForm).Assembly.GetManifestResourceStream("SinConverter.Resources.default.png");
			var png = new BinaryReader(res).ReadBytes((int)res.Length);
			Assert.Equal("data:image/png;base64," + System.Convert.ToBase64String(png), items[0]["image"]);
			Assert.Equal(32, items[0]["width"]);
			Assert.Equal(32, items[0]["height"]);
		}

		[Theory]
		[InlineData("SinGO")]
		[InlineData("SinEX")]
		[InlineData("MtrlX")]
		public void OlderFiles_ConvertTheirCards(string kind)
		{
			// Only the fifth slot holds a link, yet link1 is expected to hold it, so empty slots
			// do not take columns.
			var a = new TestCard { Genre = "一", Title = "A", Body = "x\r\ny", Links = new[] { "", "", "", "", "http://a" } };
			var b = new TestCard { Genre = "二", Title = "B", Mark = 7, Date2 = TestCard.Date(2000, 2, 29) };
			var c = new TestCard { Genre = "三", Title = "C" };
			// Two blocks, [a, b] and [c], check that cards from every block come out in order in
			// one file.
			this.Convert(CardFile.Old(kind, 0, "", new[] { a, b }, new[] { c }));

			var written = this.Cards("NAME1.txt");
			Assert.Equal(new[] { "一", "二", "三" }, written.Select(d => d["genre"]));
			Assert.Equal(new[] { "A", "B", "C" }, written.Select(d => d["title"]));
			Assert.Equal("x\ny", written[0]["body"]);
			Assert.Equal(new[] { "http://a", "", "" }, written.Select(d => d["link1"]));
			Assert.Equal(new object[] { 3, 7, 3 }, written.Select(d => d["mark"]));
			Assert.Equal(new[] { "2021/12/31", "2000/02/29", "2021/12/31" }, written.Select(d => d["date2"]));
			var items = this.Cards("NAME.sintpl");
			Assert.Equal(new[] { "マーク", "作成日", "更新日", "ジャンル", "題名", "本文", "リンク" }, items.Select(d => d["name"]));

			if (kind == "SinGO")
			{
				// SinGOのカードはリンクを６つ持てる
				a.Links = Enumerable.Range(1, 6).Select(i => "http://" + i).ToArray();
				this.Convert(CardFile.Old(kind, 0, "", new[] { a }));
				Assert.Equal("http://6", this.Cards("NAME1.txt")[0]["link6"]);
			}
		}

		[Fact]
		public void SplitUnit_OneFilePerUnitAndProgressFollows()
		{
			// With a unit of 110, the 150 cards split into 110 in NAME1 and 40 in NAME2, and no
			// NAME3 is written.
			Field<NumericUpDown>(this.form, "numericUpDown1").Value = 110;
			this.Convert(CardFile.Version9("", 0, Enumerable.Range(0, 150).Select(i => new TestCard { Title = "c" + i })));

			Assert.Equal(110, this.Cards("NAME1.txt").Count);
			var rest = this.Cards("NAME2.txt");
			Assert.Equal(40, rest.Count);
			Assert.Equal("c110", rest[0]["title"]);
			Assert.False(File.Exists(this.Out("NAME3.txt")));

			var pgb = Field<ProgressBar>(this.form, "pgb");
			// The bar's maximum follows the unit and ends at the count of the last file (40);
			// completion without an error resets it to 0.
			Assert.Equal(110, pgb.Maximum);
			Assert.Equal(40, pgb.Value);
			this.Call("worker_RunWorkerCompleted", null, new RunWorkerCompletedEventArgs(null, null, false));
			Assert.Equal(0, pgb.Value);
		}

		[Theory]
		[InlineData(0, "date", "2020/01/02", null)]
		[InlineData(1, "text", "2020/01/02", "2020/13/40")]
		[InlineData(2, "number", 20200102, 20201340)]
		public void InvalidDates_BecomeTheChosenType(int cvtype, string type, object valid, object invalid)
		{
			// The second card's Date1 (2020/13/40) is invalid. Type 0 replaces it with today's
			// date, type 1 keeps it as text, and type 2 writes it as the number yyyymmdd.
			var bad = new TestCard { Date1 = TestCard.Date(2020, 13, 40) };
			this.Convert(CardFile.Version9("", 0, new[] { new TestCard(), bad }), cvtype);

			var items = this.Cards("NAME.sintpl");
			// Items 1 and 2 are the two date columns.
			Assert.Equal(new[] { type, type }, new[] { items[1]["type"], items[2]["type"] });
			var written = this.Cards("NAME1.txt");
			Assert.Equal(new[] { valid, invalid ?? DateTime.Now.ToString("yyyy'/'MM'/'dd") }, written.Select(d => d["date1"]));
		}

		[Fact]
		public void MediaLinks_GoToLinkMailAndFileColumns()
		{
			var a = new TestCard { Links = new[] { "http://example.com", "mailto:a@example.com", @"(mf)\pics\cat.jpg", @"(mf)\s\a.mp3", @"(mf)\v\b.mp4" } };
			var b = new TestCard { Links = new[] { @"(cf)\doc.txt", @"C:\a\x.txt", @"D:\docs\x.txt", @"(mf)\x.doc", "" } };
			// The drive letters differ in case from ex1 and ex2 ("C:\" against "c:\"), and the
			// test expects a match anyway.
			this.Convert(CardFile.Version9("", 0, new[] { a, b }), ex1: @"c:\", ex2: @"d:\");

			var written = this.Cards("NAME1.txt");
			Assert.Equal(new[] { "http://example.com", "" }, written.Select(d => d["link1"]));
			Assert.Equal(new[] { "mailto:a@example.com", "" }, written.Select(d => d["mail1"]));
			// Media links go under pic, aud or vid by extension, with backslashes turned into
			// slashes under NAME. A (mf) link with another extension, such as .doc, goes under
			// loc, as (cf) links do.
			Assert.Equal(new[] { "pic/NAME/pics/cat.jpg", "aud/NAME/s/a.mp3", "vid/NAME/v/b.mp4", "" }, Enumerable.Range(1, 4).Select(i => written[0]["file" + i]));
			Assert.Equal(new[] { "loc/NAME/doc.txt", "ex1/NAME/a/x.txt", "ex2/NAME/docs/x.txt", "loc/NAME/x.doc" }, Enumerable.Range(1, 4).Select(i => written[1]["file" + i]));
			var items = this.Cards("NAME.sintpl");
			// After the six base columns come four file columns, then mail and link.
			Assert.Equal(new[] { "file", "file", "file", "file", "text", "text" }, items.Skip(6).Select(d => d["type"]));
			Assert.Equal(new[] { "メール", "リンク" }, items.Skip(10).Select(d => d["name"]));
		}

		[Fact]
		public void MarkIcon_IsTheFilesImageAsDataUrl()
		{
			// The mark file sits beside NAME.mtrx, where "(cf)\mark.png" is expected to resolve;
			// its 48 × 24 size is expected in the icon's width and height.
			string mark = Path.Combine(this.dir, "mark.png");
			using (var bmp = new Bitmap(48, 24))
			{
				bmp.Save(mark, ImageFormat.Png);
			}

			this.Convert(CardFile.Version9(@"(cf)\mark.png", 0, new[] { new TestCard() }));

			var icon = this.Cards("NAME.sintpl")[0];
			Assert.Equal("data:image/png;base64," + System.Convert.ToBase64String(File.ReadAllBytes(mark)), icon["image"]);
			Assert.Equal(48, icon["width"]);
			Assert.Equal(24, icon["height"]);
		}

		[Theory]
		[InlineData("text", "指定したファイルはショートアイデアノート形式のファイルではありません。")]
		[InlineData("v9", "このファイルは暗号化されています。パスワード保護を解除したファイルを用意してください。")]
		[InlineData("old", "このファイルは暗号化されています。パスワード保護を解除したファイルを用意してください。")]
		public void Refusals_LeaveTheReasonAndNoOutput(string kind, string reason)
		{
			var cards = new[] { new TestCard() };
			// "Hello, world" lacks any known signature, and a protect byte of 1 marks the file as
			// encrypted, for both version 9 and the older MtrlX.
			this.Convert(kind == "text" ? Encoding.ASCII.GetBytes("Hello, world")
				: kind == "v9" ? CardFile.Version9("", 1, cards) : CardFile.Old("MtrlX", 1, "", cards));

			Assert.Equal(reason, Field<Label>(this.form, "lblLog").Text);
			Assert.Empty(Directory.GetFiles(Path.Combine(this.dir, "out")));
		}

		[Fact]
		public void DroppingAFile_PutsItsPathInTheSourceBox()
		{
			var box = Field<TextBox>(this.form, "txtOrignFile");
			var data = new DataObject(DataFormats.FileDrop, new[] { "/tmp/a.mtrx" });
			var enter = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
			// A FileDrop payload is expected to make DragEnter offer Copy, and the drop puts the
			// path into the box.
			this.Call("OnDragEnter", box, enter);
			Assert.Equal(DragDropEffects.Copy, enter.Effect);

			this.Call("OnDragDrop", box, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
			Assert.Equal("/tmp/a.mtrx", box.Text);
		}

		[Fact]
		public void Cancel_StopsTheRunAndTheButtonComesBack()
		{
			// 20000 cards keep the run going long enough for the cancel to land before the first
			// file is written. Setting the button text to "中止" mimics the running state, so the
			// click cancels.
			this.Prepare(CardFile.Version9("", 0, Enumerable.Range(0, 20000).Select(i => new TestCard())), 0, @"c:\", @"d:\");
			var btn = Field<Button>(this.form, "btnRun");
			btn.Text = "中止";
			Field<BackgroundWorker>(this.form, "worker").RunWorkerAsync();
			this.Call("btnRun_Click", btn, EventArgs.Empty);
			Assert.False(btn.Enabled);

			// DoEvents pumps messages so that the worker's completion can reach this thread and
			// restore the button.
			for (int i = 0; i < 200 && btn.Text != "実行"; i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}

			Assert.Equal("実行", btn.Text);
			Assert.True(btn.Enabled);
			Assert.False(File.Exists(this.Out("NAME1.txt")));
		}

		private static T Field<T>(object o, string name)
		{
			// Lookups are always on MainForm; a missing name makes GetField return null, and the
			// call then throws.
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		private void Set(string name, object value)
		{
			typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.form, value);
		}

		private void Call(string name, params object[] args)
		{
			// DeclaredOnly limits the lookup to MainForm's own methods; otherwise the two-argument
			// OnDragEnter would clash with Control's one-argument OnDragEnter and GetMethod would
			// throw AmbiguousMatchException.
			typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Invoke(this.form, args);
		}

		private string Out(string file)
		{
			return Path.Combine(this.dir, "out", file);
		}

		/// <summary>
		/// btnRun_Clickと同じようにフィールドを設定し、ワーカーの処理を行う
		/// </summary>
		private void Convert(byte[] data, int cvtype = 0, string ex1 = @"c:\", string ex2 = @"d:\")
		{
			this.Prepare(data, cvtype, ex1, ex2);
			// Called on the test thread, so the conversion finishes before this returns and
			// RunWorkerCompleted is not raised.
			this.Call("worker_DoWork", Field<BackgroundWorker>(this.form, "worker"), new DoWorkEventArgs(null));
		}

		private void Prepare(byte[] data, int cvtype, string ex1, string ex2)
		{
			// The source is named NAME.mtrx and exname is NAME, which gives the output names
			// NAME1.txt and NAME.sintpl.
			string src = Path.Combine(this.dir, "NAME.mtrx");
			File.WriteAllBytes(src, data);
			this.Set("mtrxfile", src);
			this.Set("exname", "NAME");
			this.Set("mtrxpath", Field<TextBox>(this.form, "txtEF").Text);
			this.Set("ex1", ex1);
			this.Set("ex2", ex2);
			this.Set("cvtype", cvtype);
			this.Set("expfolder", Path.Combine(this.dir, "out") + @"\");
		}

		private List<Dictionary<string, object>> Cards(string file)
		{
			// The top level is a JSON array, and each of its objects deserializes to a
			// Dictionary<string, object>.
			var list = (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(this.Out(file)));
			return list.Cast<Dictionary<string, object>>().ToList();
		}
	}
}
