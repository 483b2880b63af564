/*
 * Tests TokenFile conversions in a throwaway temp folder and runs Zipper.exe on that folder under
 * mono as a separate process. Helpers write Unicode token files with a 16-character subheader,
 * optionally convert them to binary through TokenFile, and read back leading bytes. The tests
 * check the compressed layout, byte-identical round trips through Zipper, and that broken text or
 * binary is refused or kept in its form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using GALDARA.MSTS.Tokens;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Xunit;

namespace GALDARA.MSTS.Tests
{
	public class ZipperTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own unique folder.
		/// </summary>
		private string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

		// Writes a Unicode token file
		private string Unicode(string name, string sub, string body)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// JINX0, the three-character sub, ______ and CRLF make the 16-character subheader, and
			// the body then begins after a blank line as BlocksText writes it. Encoding.Unicode
			// adds the FF FE mark that ReadFile looks for.
			File.WriteAllText(path, "SIMISA@@@@@@@@@@JINX0" + sub + "______\r\n\r\n" + body, Encoding.Unicode);
			return path;
		}

		// Writes a binary token file: shape_header ( 00000000 00000000 ) or Tr_Watermark ( 1 )
		private string Binary(string name, bool world)
		{
			// The body is parsed from text and then converted, so the binary comes from
			// TokenFile's own writer.
			string path = Unicode(name, world ? "w0t" : "s1t", world ? "Tr_Watermark ( 1 )\r\n" : "shape_header ( 00000000 00000000 )\r\n");
			TokenFile t = TokenFile.ReadFile(path);
			t.Format = TokenFile.FileFormat.Binary;
			t.WriteFile(path);
			return path;
		}

		// Runs Zipper.exe as a user does, on the test folder given as a relative path
		private void Run(string switches)
		{
			// Only the folder's name is passed, with its parent as the working directory, so
			// Zipper must resolve a relative path.
			ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zipper.exe") + "\" " + switches + " " + Path.GetFileName(dir));
			p.WorkingDirectory = Path.GetDirectoryName(dir);
			p.UseShellExecute = false;
			Process z = Process.Start(p);
			// Fails if Zipper is still running after 60 seconds or exits with a non-zero code.
			Assert.True(z.WaitForExit(60000), "Zipper did not close itself");
			Assert.Equal(0, z.ExitCode);
		}

		private string Start(string path, int n)
		{
			return Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, n);
		}

		[Fact]
		public void CompressesBinaryFilesRecursively()
		{
			string s = Binary("a.s", false);
			string w = Binary("sub/b.w", true);
			// This file starts with the binary magic, yet it must come through unchanged.
			File.WriteAllText(Path.Combine(dir, "c.txt"), "SIMISA@@@@@@@@@@");
			Run("/c /r");
			Assert.Equal("SIMISA@F", Start(s, 8));
			Assert.Equal("SIMISA@F", Start(w, 8));
			Assert.Equal("SIMISA@@@@@@@@@@", File.ReadAllText(Path.Combine(dir, "c.txt")));
		}

		[Fact]
		public void TogglesUnicodeToCompressedAndBack()
		{
			// The body is laid out exactly as BlocksText writes it: tabs, CRLF, quotes only where
			// Quote needs them, lowercase hex and round-trip floats. This lets the text that comes
			// back from compressed form match byte for byte.
			string s = Unicode("a.s", "s1t", "shape (\r\n\thierarchy ( 1 -1 )\r\n\tmatrices ( 1\r\n\t\tmatrix MAIN ( 1 0 0 0 1 0 0 0 1 0 0 -0.25 )\r\n\t)\r\n\timages ( 1\r\n\t\timage ( \"my texture.ace\" )\r\n\t)\r\n\ttextures ( 1\r\n\t\ttexture ( 0 0 -3 0000ff00 )\r\n\t)\r\n)\r\n");
			string w = Unicode("b.w", "w0t", "Tr_Worldfile (\r\n\tStatic (\r\n\t\tUiD ( 4294967295 )\r\n\t\tFileName ( tree.s )\r\n\t)\r\n)\r\n");
			byte[] text = File.ReadAllBytes(s);
			byte[] world = File.ReadAllBytes(w);
			// The asserts expect the first run with no switches to compress both files and the
			// second to restore them.
			Run("");
			Assert.Equal("SIMISA@F", Start(s, 8));
			Assert.Equal("SIMISA@F", Start(w, 8));
			Run("");
			Assert.Equal(text, File.ReadAllBytes(s));
			Assert.Equal(world, File.ReadAllBytes(w));
		}

		[Fact]
		public void CompressedFileHoldsLengthAndZlibStream()
		{
			string path = Binary("a.s", false);
			byte[] binary = File.ReadAllBytes(path);
			TokenFile t = TokenFile.ReadFile(path);
			t.Format = TokenFile.FileFormat.Compressed;
			t.WriteFile(path);
			byte[] b = File.ReadAllBytes(path);
			Assert.Equal("SIMISA@F", Start(path, 8));
			// Offset 8 holds the length of everything after the 16-byte magic before compression.
			Assert.Equal(binary.Length - 16, BitConverter.ToInt32(b, 8));
			Assert.Equal("@@@@", Encoding.ASCII.GetString(b, 12, 4));
			// 78 9C is the zlib header for default compression, so the payload is a zlib stream
			// and not raw deflate.
			Assert.Equal(new byte[] { 0x78, 0x9C }, new byte[] { b[16], b[17] });
			MemoryStream m = new MemoryStream();
			new InflaterInputStream(new MemoryStream(b, 16, b.Length - 16)).CopyTo(m);
			Assert.Equal(BitConverter.ToString(binary, 16), BitConverter.ToString(m.ToArray()));
		}

		[Fact]
		public void RefusesBrokenFiles()
		{
			// WriteAllText without an encoding writes no byte-order mark, and these 16 bytes match
			// neither magic, so ReadFile throws.
			File.WriteAllText(Path.Combine(dir, "x.s"), "SIMISA@@@@@@@@@X");
			Assert.ThrowsAny<Exception>(delegate { TokenFile.ReadFile(Path.Combine(dir, "x.s")); });
			string path = Binary("a.s", false);
			// After the magic and subheader, bytes 32 to 35 are the first block's id and bytes 36
			// to 39 its length.
			byte[] b = File.ReadAllBytes(path);
			b[36]++;	// the block's length now runs past the data
			File.WriteAllBytes(path, b);
			// A broken length makes BlocksText throw, so even non-strict validation fails.
			Assert.False(TokenFile.ReadFile(path).Validate(false));
		}

		[Fact]
		public void WritesBlocksWithIdLengthLabelAndContents()
		{
			string path = Unicode("a.s", "s1t", "point ( 1 2 3 )\r\nTr_Watermark ( -1 )");
			TokenFile t = TokenFile.ReadFile(path);
			t.Format = TokenFile.FileFormat.Binary;
			t.WriteFile(path);
			byte[] b = File.ReadAllBytes(path);
			// Subheader character 7 has changed from t to b.
			Assert.Equal("SIMISA@@@@@@@@@@JINX0s1b", Start(path, 24));
			// From offset 32, each block appears as id, length, label-length byte and values, all
			// little-endian.
			Assert.Equal("02-00-00-00-0D-00-00-00-00-00-00-80-3F-00-00-00-40-00-00-40-40-4C-00-04-00-05-00-00-00-00-FF-FF-FF-FF", BitConverter.ToString(b, 32));
		}

		[Theory]
		[InlineData("point ( 1 x 3 )")]
		[InlineData("pointy ( 1 2 3 )")]
		[InlineData("hierarchy ( 1 4294967296 )")]
		public void TextTheTableDoesNotFitIsLeftAlone(string body)
		{
			// Each body parses as text but fails in WriteBlock: a bad number, a name missing from
			// the table, or a value above uint.MaxValue.
			TokenFile t = TokenFile.ReadFile(Unicode("a.s", "s1t", body));
			Assert.False(t.DoesBinary);
			Assert.False(t.Validate(true));
			Assert.True(t.Validate(false));
			// The setter refuses silently, so Format stays Unicode.
			t.Format = TokenFile.FileFormat.Compressed;
			Assert.Equal(TokenFile.FileFormat.Unicode, t.Format);
		}

		[Fact]
		public void BinaryWithAnUnknownTokenIsLeftAlone()
		{
			string path = Binary("a.s", false);
			byte[] b = File.ReadAllBytes(path);
			// Changes the low byte of the first block's id, while its intact length still lets
			// ReadBlock skip the block.
			b[32] = 0x99;
			File.WriteAllBytes(path, b);
			TokenFile t = TokenFile.ReadFile(path);
			// The skipped block clears fits, so BlocksText returns null without throwing, and
			// Validate(false) still passes.
			Assert.False(t.DoesUnicode);
			Assert.False(t.Validate(true));
			Assert.True(t.Validate(false));
		}

		[Theory]
		[InlineData("point ( 1 2 3")]
		[InlineData("point ( 1 2 3 ) )")]
		[InlineData("( 1 2 3 )")]
		public void BrokenTextIsInvalid(string body)
		{
			// These fail in Parse: a ( never closed, a ) with nothing open, and a ( with no name
			// before it.
			Assert.False(TokenFile.ReadFile(Unicode("a.s", "s1t", body)).Validate(false));
		}
	}
}
