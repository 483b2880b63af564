/*
 * Reads, converts and writes MSTS token files in three forms: UTF-16 text after a byte-order mark,
 * raw binary blocks, and binary blocks in a zlib stream. ReadFile keeps the 16-character subheader
 * together with the payload, in text or in data. The Format setter converts only when moving
 * between text and binary, using the token table loaded by the static constructor. Text becomes
 * binary through Parse and then WriteBlock for each top-level block. Binary becomes text through
 * BlocksText and ReadBlock, which share the fits flag. Both directions follow each token's layout
 * letters as read by Letter.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace GALDARA.MSTS.Tokens
{
	/// <summary>
	/// An MSTS token file (shape, world...) in Unicode text, binary or compressed binary form.
	/// </summary>
	public class TokenFile
	{
		public enum FileFormat { Unicode, Binary, Compressed }

		private const string Magic = "SIMISA@@@@@@@@@@";
		/// <summary>
		/// Token table keyed by numeric id for reading blocks and by name, ignoring case, for
		/// writing them; only the static constructor fills it.
		/// </summary>
		private static Hashtable byId = new Hashtable();
		private static Hashtable byName = new Hashtable(StringComparer.OrdinalIgnoreCase);

		private FileFormat format;
		private string text;	// Unicode: subheader and token text
		private byte[] data;	// Binary, Compressed: subheader and blocks
		/// <summary>
		/// BlocksText sets this to true and ReadBlock clears it when a block doesn't match the
		/// table, so it only means something right after a BlocksText call.
		/// </summary>
		private bool fits;

		private class Token
		{
			public uint Id;
			public string Name;
			public string Layout;
		}

		static TokenFile()
		{
			// Each line of the embedded Tokens.txt that doesn't start with # holds a hex id, a
			// name and an optional layout, split on single spaces; a later line with the same id
			// or name replaces the earlier entry.
			StreamReader r = new StreamReader(typeof(TokenFile).Assembly.GetManifestResourceStream(typeof(TokenFile), "Tokens.txt"));
			string line;
			while ((line = r.ReadLine()) != null)
			{
				if (line.StartsWith("#")) continue;
				string[] f = line.Split(' ');
				Token t = new Token();
				t.Id = uint.Parse(f[0], NumberStyles.HexNumber);
				t.Name = f[1];
				t.Layout = f.Length > 2 ? f[2] : "";
				byId[t.Id] = t;
				byName[t.Name] = t;
			}
			r.Close();
		}

		public static TokenFile ReadFile(string name)
		{
			byte[] b = File.ReadAllBytes(name);
			TokenFile t = new TokenFile();
			// s is the first 16 bytes as ASCII; u is the whole file as UTF-16 only when it opens
			// with the FF FE byte-order mark, and text is tested first.
			string s = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 16));
			string u = b[0] == 0xFF && b[1] == 0xFE ? Encoding.Unicode.GetString(b, 2, b.Length - 2) : "";
			if (u.StartsWith(Magic))
			{
				t.format = FileFormat.Unicode;
				t.text = u.Substring(16);
			}
			else if (s == Magic)
			{
				t.format = FileFormat.Binary;
				t.data = new byte[b.Length - 16];
				Array.Copy(b, 16, t.data, 0, t.data.Length);
			}
			else if (s.StartsWith("SIMISA@F") && s.EndsWith("@@@@"))
			{
				// Bytes 8 to 11 hold the uncompressed length, which reading ignores; everything
				// after byte 16 is inflated as one zlib stream.
				t.format = FileFormat.Compressed;
				MemoryStream m = new MemoryStream();
				new InflaterInputStream(new MemoryStream(b, 16, b.Length - 16)).CopyTo(m);
				t.data = m.ToArray();
			}
			else throw new InvalidDataException(name + " is not an MSTS token file");
			return t;
		}

		public void WriteFile(string name)
		{
			BinaryWriter w = new BinaryWriter(File.Create(name));
			if (format == FileFormat.Unicode)
			{
				w.Write(Encoding.Unicode.GetPreamble());
				w.Write(Encoding.Unicode.GetBytes(Magic + text));
			}
			else if (format == FileFormat.Binary)
			{
				w.Write(Encoding.ASCII.GetBytes(Magic));
				w.Write(data);
			}
			else
			{
				w.Write(Encoding.ASCII.GetBytes("SIMISA@F"));
				// The uncompressed length is written as a 4-byte little-endian int between the two
				// ASCII parts, making 16 header bytes.
				w.Write(data.Length);
				w.Write(Encoding.ASCII.GetBytes("@@@@"));
				// The zlib stream goes straight after the header; Finish completes it, and w.Close
				// closes the file.
				DeflaterOutputStream z = new DeflaterOutputStream(w.BaseStream);
				z.Write(data, 0, data.Length);
				z.Finish();
			}
			w.Close();
		}

		public FileFormat Format
		{
			get { return format; }
			set
			{
				bool unicode = value == FileFormat.Unicode;
				// Binary and Compressed share the same data, so only a change between text and
				// binary needs converting.
				if (unicode != (format == FileFormat.Unicode))
				{
					// When the other form can't be reached, the setter returns without changing
					// anything, so callers must read Format back to see whether the change took.
					if (unicode ? !DoesUnicode : !DoesBinary) return;
					// Subheader character 7 marks the form, so 'b' becomes 't' (JINX0s1b becomes
					// JINX0s1t) and the other 15 characters are kept.
					if (unicode) text = Encoding.ASCII.GetString(data, 0, 7) + "t" + Encoding.ASCII.GetString(data, 8, 8) + BlocksText();
					else data = TextBlocks();
				}
				format = value;
			}
		}

		/// <summary>
		/// True when the file is binary or its text converts to binary blocks.
		/// </summary>
		public bool DoesBinary
		{
			get
			{
				try
				{
					// TextBlocks throws on any token, value or structure the table doesn't fit,
					// and the catch turns that into false.
					return format != FileFormat.Unicode || TextBlocks() != null;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// True when the file is Unicode or its blocks convert to text.
		/// </summary>
		public bool DoesUnicode
		{
			get
			{
				try
				{
					// BlocksText returns null when a block doesn't fit the table and throws when
					// the structure is broken; either gives false.
					return format == FileFormat.Unicode || BlocksText() != null;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// False when the structure is broken; with strict also when the other form can't be reached.
		/// </summary>
		public bool Validate(bool strict)
		{
			try
			{
				// Text is only parsed, not checked against the table. Binary throws only on a
				// block length past its parent or a truncated block header.
				if (format == FileFormat.Unicode) Parse(text.Substring(16));
				else BlocksText();
			}
			catch
			{
				return false;
			}
			// With strict, the file must also convert to the other form: text naming an unknown
			// token passes Validate(false) but fails Validate(true).
			return !strict || (format == FileFormat.Unicode ? DoesBinary : DoesUnicode);
		}

		// The layout letter of the n-th item: after a * the rest repeats
		private static char Letter(string layout, int n)
		{
			int star = layout.IndexOf('*');
			// From the star onward the positions cycle through the letters after it: with layout
			// u*uf, n = 1, 2, 3, 4 give u, f, u, f. With no star, an n past the end throws, which
			// callers treat as not fitting.
			if (star >= 0 && n >= star) n = star + 1 + (n - star) % (layout.Length - star - 1);
			return layout[n];
		}

		// Splits text into words and groups: a group is the ArrayList of what stands in ( )
		private static ArrayList Parse(string s)
		{
			Stack open = new Stack();
			ArrayList items = new ArrayList();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '(')
				{
					// A group must follow a string, either the name or the label, so point ( 1 2 3
					// ) gives point followed by a list holding 1, 2 and 3.
					if (items.Count == 0 || !(items[items.Count - 1] is string))
						throw new FormatException("( without a name");
					open.Push(items);
					items.Add(items = new ArrayList());
				}
				else if (c == ')') items = (ArrayList)open.Pop();
				else if (c == '"')
				{
					StringBuilder b = new StringBuilder();
					// Inside quotes, \t and \n become tab and newline, and a backslash makes any
					// other following character literal.
					while ((c = s[++i]) != '"')
					{
						if (c == '\\')
						{
							c = s[++i];
							if (c == 't') c = '\t';
							else if (c == 'n') c = '\n';
						}
						b.Append(c);
					}
					items.Add(b.ToString());
				}
				else if (!char.IsWhiteSpace(c))
				{
					int j = i;
					while (i + 1 < s.Length && !char.IsWhiteSpace(s[i + 1]) && "()\"".IndexOf(s[i + 1]) < 0) i++;
					items.Add(s.Substring(j, i + 1 - j));
				}
			}
			// An unmatched ) throws from Stack.Pop instead.
			if (open.Count > 0) throw new FormatException("( without )");
			return items;
		}

		// The text as binary: subheader and blocks
		private byte[] TextBlocks()
		{
			MemoryStream m = new MemoryStream();
			BinaryWriter w = new BinaryWriter(m, Encoding.Unicode);
			// Reverse of the setter's subheader change: character 7 becomes 'b' and the rest is
			// written as 16 ASCII bytes.
			w.Write(Encoding.ASCII.GetBytes(text.Substring(0, 7) + "b" + text.Substring(8, 8)));
			ArrayList items = Parse(text.Substring(16));
			// WriteBlock returns the index after the block's group, so each pass writes one
			// top-level block.
			for (int i = 0; i < items.Count; ) i = WriteBlock(w, items, i);
			return m.ToArray();
		}

		// Writes the block whose name stands at items[i]; returns the index after it
		private static int WriteBlock(BinaryWriter w, ArrayList items, int i)
		{
			Token t = (Token)byName[(string)items[i]];
			if (t == null) throw new FormatException("Unknown token " + items[i]);
			// A string after the name is the label, and the item after that must be the group
			// list, or the cast throws.
			string label = items[++i] as string;
			if (label != null) i++;
			else label = "";
			ArrayList c = (ArrayList)items[i];

			// Contents go to a separate stream so their length is known before the header is
			// written.
			MemoryStream m = new MemoryStream();
			BinaryWriter b = new BinaryWriter(m, Encoding.Unicode);
			b.Write((byte)label.Length);
			b.Write(label.ToCharArray());
			for (int k = 0, n = 0; k < c.Count; n++)
			{
				char l = Letter(t.Layout, n);
				// A ( letter takes no value here; the recursive call consumes the child's name,
				// label and group from c and returns the index after them.
				string v = l == '(' ? null : (string)c[k++];
				if (l == '(') k = WriteBlock(b, c, k);
				else if (l == 'u' || l == 'i')
				{
					long x = long.Parse(v, CultureInfo.InvariantCulture);
					// Both the signed and the unsigned 32-bit ranges are accepted and the low 32
					// bits are written, so 4294967295 and -1 both give FF FF FF FF.
					if (x < int.MinValue || x > uint.MaxValue) throw new OverflowException(v);
					b.Write((int)x);
				}
				else if (l == 'd')
				{
					// Exactly eight hex digits, matching ReadBlock's x8 output.
					if (v.Length != 8) throw new FormatException(v);
					b.Write(uint.Parse(v, NumberStyles.AllowHexSpecifier));
				}
				else if (l == 'f') b.Write(float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture));
				else
				{
					// Any other letter is a string, written as a 16-bit character count followed
					// by UTF-16 characters.
					b.Write((ushort)v.Length);
					b.Write(v.ToCharArray());
				}
			}
			// The header is the table id and then the byte length of the label and contents.
			w.Write(t.Id);
			w.Write((uint)m.Length);
			w.Write(m.ToArray());
			return i + 1;
		}

		// The blocks as text, or null where the table doesn't fit them; throws where the structure is broken
		private string BlocksText()
		{
			fits = true;
			// Output starts with a blank line after the subheader and ends each top-level block
			// with CRLF, which Parse reads back unchanged.
			StringBuilder sb = new StringBuilder("\r\n");
			BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
			r.BaseStream.Position = 16;
			while (r.BaseStream.Position < data.Length)
			{
				ReadBlock(r, data.Length, sb, "");
				sb.Append("\r\n");
			}
			return fits ? sb.ToString() : null;
		}

		// Reads one block as text, following its layout; a block that doesn't fit it is skipped
		private void ReadBlock(BinaryReader r, long end, StringBuilder sb, string indent)
		{
			uint id = r.ReadUInt32();
			// The id and length reads sit outside the try, so fewer than eight remaining bytes
			// throw out of BlocksText. ReadUInt32 runs before Position is read, so e is the offset
			// just past the length field plus the length.
			long e = r.ReadUInt32() + r.BaseStream.Position;
			// This exception, including from nested calls, is rethrown below and ends the whole
			// walk.
			if (e > end) throw new InvalidDataException("Block runs past its parent");
			try
			{
				Token t = (Token)byId[id];
				if (t == null) throw new FormatException("Unknown token " + id);
				sb.Append(indent + t.Name);
				string label = new string(r.ReadChars(r.ReadByte()));
				if (label != "") sb.Append(" " + Quote(label));
				sb.Append(" (");
				bool children = false;
				// Values are read until the block's end, so their count comes from the length and
				// not from the layout.
				for (int n = 0; r.BaseStream.Position < e; n++)
				{
					char l = Letter(t.Layout, n);
					if (l == '(')
					{
						sb.Append("\r\n");
						ReadBlock(r, e, sb, indent + "\t");
						children = true;
					}
					else if (l == 'u') sb.Append(" " + r.ReadUInt32());
					else if (l == 'i') sb.Append(" " + r.ReadInt32().ToString(CultureInfo.InvariantCulture));
					else if (l == 'd') sb.Append(" " + r.ReadUInt32().ToString("x8"));
					else if (l == 'f') sb.Append(" " + r.ReadSingle().ToString("R", CultureInfo.InvariantCulture));
					else sb.Append(" " + Quote(new string(r.ReadChars(r.ReadUInt16()))));
				}
				// A last value that runs past e leaves the position beyond it and counts as not
				// fitting.
				if (r.BaseStream.Position != e) throw new FormatException("Block ends inside a value");
				// Values 1 2 3 for point give point ( 1 2 3 ); with children, the ) goes on its
				// own line at the parent's indent.
				sb.Append(children ? "\r\n" + indent + ")" : " )");
			}
			catch (InvalidDataException)
			{
				throw;
			}
			catch
			{
				fits = false;
				// Any other failure marks the file as not fitting and jumps to e, so the walk goes
				// on with the next sibling.
				r.BaseStream.Position = e;
			}
		}

		// A string bare when it holds only letters, digits and ._!?$*/+- else quoted
		private static string Quote(string s)
		{
			// The empty string is always quoted so that it reads back as a value.
			bool bare = s != "";
			foreach (char c in s)
				if (!char.IsLetterOrDigit(c) && "._!?$*/+-".IndexOf(c) < 0) bare = false;
			if (bare) return s;
			// Escapes exactly the four cases that Parse undoes; my texture.ace, for example, is
			// quoted because of its space.
			return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\t", "\\t").Replace("\n", "\\n") + "\"";
		}
	}
}
