namespace SinConverter
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// アプリケーションの開始
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// メインフォームを開く
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
