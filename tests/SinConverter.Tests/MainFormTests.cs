namespace SinConverter.Tests
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Reflection;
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
			var t = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			for (int i = 0; i < 200 && shown == null; i++)
			{
				Thread.Sleep(50);
				shown = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
			}

			Assert.NotNull(shown);
			string[] drives = Directory.GetLogicalDrives();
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
			this.Convert(CardFile.Version9("", 0, cards));

			var written = this.Cards("NAME1.txt");
			Assert.Equal(new[] { "仕事", "趣味" }, written.Select(c => c["genre"]));
			Assert.Equal(new[] { "一枚目", "二枚目" }, written.Select(c => c["title"]));
			Assert.Equal(new[] { "行1\n行2", "本文" }, written.Select(c => c["body"]));
			Assert.Equal(new[] { "2020/01/02", "1999/12/31" }, written.Select(c => c["date1"]));
			Assert.Equal("2021/12/31", written[1]["date2"]);
			Assert.Equal(new object[] { 2, 5 }, written.Select(c => c["mark"]));
			Assert.False(File.Exists(this.Out("NAME2.txt")));

			var items = this.Cards("NAME.sintpl");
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

		private static T Field<T>(object o, string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		private void Set(string name, object value)
		{
			typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.form, value);
		}

		private void Call(string name, params object[] args)
		{
			typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.form, args);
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
			string src = Path.Combine(this.dir, "NAME.mtrx");
			File.WriteAllBytes(src, data);
			this.Set("mtrxfile", src);
			this.Set("exname", "NAME");
			this.Set("mtrxpath", Field<TextBox>(this.form, "txtEF").Text);
			this.Set("ex1", ex1);
			this.Set("ex2", ex2);
			this.Set("cvtype", cvtype);
			this.Set("expfolder", Path.Combine(this.dir, "out") + @"\");
			this.Call("worker_DoWork", Field<BackgroundWorker>(this.form, "worker"), new DoWorkEventArgs(null));
		}

		private List<Dictionary<string, object>> Cards(string file)
		{
			var list = (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(this.Out(file)));
			return list.Cast<Dictionary<string, object>>().ToList();
		}
	}
}
