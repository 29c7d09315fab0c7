/*
 * Builds in-memory byte images of card files for the converter tests. TestCard holds one card with
 * default values; Version9 writes the chunked layout and Old writes the fixed-offset layouts; both
 * collect their output through Write. Strings are UTF-16LE, prefixed either by a character-count
 * byte (Str8) or by a byte-length ushort (Str16). Card data passes through Zlib, which wraps
 * DeflateStream output in a zlib header and an Adler-32 trailer. Numbers come from BinaryWriter
 * and are therefore little-endian.
 */
namespace SinConverter.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// テスト用のカード
	/// </summary>
	internal class TestCard
	{
		public string Genre = "g", Title = "t", Body = "b";
		public string[] Links = { "", "", "", "", "" };
		public byte Mark = 3;
		/// <summary>
		/// Tests rely on these defaults appearing in the converted output as 2020/01/02 and
		/// 2021/12/31.
		/// </summary>
		public uint Date1 = Date(2020, 1, 2), Date2 = Date(2021, 12, 31);

		public static uint Date(int y, int m, int d)
		{
			// Puts the year in the high 16 bits and the month and day in one byte each, so
			// Date(2020, 1, 2) is 0x07E40102. Values are not range-checked, which lets tests build
			// impossible dates such as Date(2020, 13, 40).
			return (uint)((y << 16) | (m << 8) | d);
		}
	}

	/// <summary>
	/// テストの入力ファイルを作る
	/// </summary>
	internal static class CardFile
	{
		/// <summary>
		/// 版数９のMtrlXファイル（FC, EC, ST, 不明なチャンク, MN）
		/// </summary>
		public static byte[] Version9(string markFile, byte protect, IEnumerable<TestCard> cards)
		{
			return Write(w =>
			{
				w.Write(Encoding.ASCII.GetBytes("MtrlX"));
				w.Write((ushort)0x0900);
				// Each chunk is an ASCII id, a uint body length and the body (see Chunk); the FC
				// body ends with the protect byte.
				Chunk(w, "FC", c =>
				{
					foreach (var s in new[] { "media", markFile, "", "" })
					{
						Str8(c, s);
					}

					c.Write((sbyte)0);
					Str8(c, "");
					Str8(c, "font");
					c.Write((byte)10);
					foreach (var s in new[] { "ジャンル", "題名", "作成日", "更新日" })
					{
						Str8(c, s);
					}

					c.Write(protect);
				});
				Chunk(w, "EC", c => c.Write(new byte[20]));
				Chunk(w, "ST", c =>
				{
					c.Write((ushort)5);
					c.Write(Zlib(Encoding.Unicode.GetBytes("start")));
				});
				// This id is none of the others, so a reader has to skip the chunk by its length.
				Chunk(w, "ZZ", c => c.Write(new byte[7]));
				Chunk(w, "MN", c =>
				{
					foreach (var card in cards)
					{
						// Each card is serialized raw and then compressed on its own; the record
						// is the compressed length, the raw length, then the compressed bytes.
						byte[] raw = Write(b =>
						{
							Str8(b, card.Genre);
							Str8(b, card.Title);
							// Unlike Str16, the body prefix is a count of characters, not bytes.
							b.Write((ushort)card.Body.Length);
							b.Write(Encoding.Unicode.GetBytes(card.Body));
							foreach (var l in card.Links)
							{
								Str8(b, l);
							}

							b.Write(card.Mark);
							b.Write(card.Date1);
							b.Write(card.Date2);
						});
						byte[] z = Zlib(raw);
						c.Write((uint)z.Length);
						c.Write((uint)raw.Length);
						c.Write(z);
					}
				});
			});
		}

		/// <summary>
		/// 版数８までのファイル（SinGO, SinEX, MtrlX）。カードはブロックごとに圧縮する
		/// </summary>
		public static byte[] Old(string kind, byte protect, string markFile, params TestCard[][] blocks)
		{
			bool singo = kind == "SinGO";
			return Write(w =>
			{
				w.Write(Encoding.ASCII.GetBytes(kind));
				w.Write((ushort)0x0800);
				// The header is a fixed 2764-byte block: Put copies strings to fixed offsets,
				// everything else stays zero, and byte 2762 carries protect.
				var fc = new byte[2764];
				Put(fc, 0, "media");
				Put(fc, 512, markFile);
				Put(fc, 2594, "ジャンル");
				Put(fc, 2636, "題名");
				Put(fc, 2678, "作成日");
				Put(fc, 2720, "更新日");
				fc[2762] = protect;
				w.Write(fc);
				if (kind == "MtrlX")
				{
					w.Write((ushort)0);
					w.Write(new byte[24]);
				}

				byte[] gr = Zlib(Write(b => Str16(b, "g1")));
				// For SinGO the id is empty and writes no bytes, but the count, length and
				// compressed group data still follow.
				w.Write(Encoding.ASCII.GetBytes(singo ? "" : "GR"));
				w.Write((ushort)1);
				w.Write((uint)gr.Length);
				w.Write(gr);
				if (!singo)
				{
					w.Write(Encoding.ASCII.GetBytes("SY"));
					w.Write((ushort)0);
					byte[] st = Zlib(Encoding.Unicode.GetBytes("start"));
					w.Write(Encoding.ASCII.GetBytes("ST"));
					w.Write((uint)st.Length);
					w.Write(st);
					// No length follows MN; the card blocks come straight after it.
					w.Write(Encoding.ASCII.GetBytes("MN"));
				}

				foreach (var block in blocks)
				{
					// Cards inside a block are concatenated without per-card lengths; each block
					// is a uint compressed length followed by zlib data.
					byte[] z = Zlib(Write(b =>
					{
						foreach (var card in block)
						{
							Str16(b, card.Genre);
							Str16(b, card.Title);
							Str16(b, card.Body);

							// SinGOはリンクが６つ
							foreach (var l in singo && card.Links.Length < 6 ? new[] { "" }.Concat(card.Links) : card.Links)
							{
								// With five links, the prepended empty string makes six, and the
								// first of them is empty.
								Str16(b, l);
							}

							b.Write(card.Mark);
							b.Write(card.Date1);
							b.Write(card.Date2);
						}
					}));
					w.Write((uint)z.Length);
					w.Write(z);
				}
			});
		}

		/// <summary>
		/// zlib形式（ヘッダー、deflate、Adler-32）に圧縮する
		/// </summary>
		public static byte[] Zlib(byte[] data)
		{
			var ms = new MemoryStream();
			// 0x78 0x9C is the standard zlib header for default compression.
			ms.WriteByte(0x78);
			ms.WriteByte(0x9C);
			// leaveOpen keeps ms usable after disposal, which flushes the final deflate block so
			// the trailer can follow it.
			using (var d = new DeflateStream(ms, CompressionMode.Compress, true))
			{
				d.Write(data, 0, data.Length);
			}

			// Adler-32 starts with a = 1 and b = 0, working modulo 65521; empty data gives 1,
			// which is written as 00 00 00 01.
			uint a = 1, b = 0;
			foreach (byte x in data)
			{
				a = (a + x) % 65521;
				b = (b + a) % 65521;
			}

			uint adler = (b << 16) | a;
			// zlib stores the checksum big-endian, so the bytes are written by hand instead of
			// with BinaryWriter.
			ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
			return ms.ToArray();
		}

		private static byte[] Write(Action<BinaryWriter> body)
		{
			var ms = new MemoryStream();
			body(new BinaryWriter(ms));
			return ms.ToArray();
		}

		/// <summary>
		/// The body is built first so that its length is known before the header.
		/// </summary>
		private static void Chunk(BinaryWriter w, string id, Action<BinaryWriter> body)
		{
			byte[] data = Write(body);
			w.Write(Encoding.ASCII.GetBytes(id));
			w.Write((uint)data.Length);
			w.Write(data);
		}

		private static void Str8(BinaryWriter w, string s)
		{
			// The prefix counts characters: "font" gives 4, followed by 8 bytes.
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private static void Str16(BinaryWriter w, string s)
		{
			// The prefix counts bytes: "g1" gives 4.
			w.Write((ushort)(s.Length * 2));
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private static void Put(byte[] fc, int offset, string s)
		{
			// Writes no length or terminator; the zeros already in fc mark where the string ends.
			Encoding.Unicode.GetBytes(s, 0, s.Length, fc, offset);
		}
	}
}
