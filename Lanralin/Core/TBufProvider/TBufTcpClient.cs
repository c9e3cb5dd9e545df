/*
 * Pulls records from a buffer server over a line-based TCP protocol. Connect reads a "hello"
 * greeting, sends a login line and expects "ok". After that, each GetRecords call writes one "req"
 * line carrying the mode, the count already received and the journal date, then reads one reply
 * header. A "take" header is followed by a byte block that is split into length-prefixed binary
 * records, and the received count then advances. A "newday" header instead resets the count and
 * date, and Close replaces the TcpClient so Connect can run again.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Lanralin;

namespace Lanralin.Core.TBufProvider
{
	class TBufTcpClient
	{
		/// <summary>
		/// Close swaps in a new instance because a closed TcpClient is disposed and cannot connect
		/// again.
		/// </summary>
		TcpClient client = new TcpClient();
		NetworkStream networkStream;
		bool binary=true;
		int maxRecords=1000;
		/// <summary>
		/// Count of records received so far; it is sent in each request, and the next "take" must
		/// start at this value plus one.
		/// </summary>
		int recvRecs=0;
		int lastTotal=0;
		StreamWriter writer;
		/// <summary>
		/// Local date when the object is made; a "newday" reply with another date replaces it.
		/// </summary>
		string recvDate = DateTime.Now.ToString("yyyy'-'MM'-'dd");
		public int Position { get { return recvRecs; } set { recvRecs=value;} }
		public int BufferSize { get {return lastTotal; } }

		/// <summary>
		/// True before the first Connect and again after Close.
		/// </summary>
		public bool NeedConnect() {
			return networkStream==null;
		}

		public void Close() {
			try {
				if (networkStream != null)
					networkStream.Close();
				networkStream = null;
				client.Close();
				client = new TcpClient();
			}
			catch (Exception e) {
				AceLogger.WriteException(e, "Error closing TbuTcp Client");
			}
		}

		/// <summary>
		/// Record layout: a length byte counting the whole record, a 2-byte magic, a 4-byte time, a
		/// 4-byte seccode and a 2-byte kind, all little-endian. Then a 2-byte value count and 5
		/// bytes per value (a kind byte plus a 4-byte int). The header takes 15 bytes, so a length
		/// of 25 must carry (25-15)/5 = 2 values.
		/// </summary>
		static TBufFile.TBufRecord bin2rec(byte[] pack, int idx, int len) {
			int youngMag=11258;		// magics for internal consitency checks
			int pos = pack[idx];
			int k = 1;
			// Rejects a length too short for the header, and a record that would run past the end
			// of pack.
			if (pos < 15 || idx + pos > pack.Length) throw new Exception("bad Buf len " + pos + " at " + idx + " of " + pack.Length);

			int g1 = pack[idx+(k++)] + (pack[idx+(k++)]<<8);
			if (youngMag != g1) throw new Exception("bad magic ${magic}%x expected ${binMagic}%x in ${buf}");
			int t1 = pack[idx+(k++)] + (pack[idx+(k++)]<<8) + (pack[idx+(k++)]<<16) + (pack[idx+(k++)]<<24);
			int s1 = pack[idx+(k++)] + (pack[idx+(k++)]<<8) + (pack[idx+(k++)]<<16) + (pack[idx+(k++)]<<24);
			TBufFile.TBufRecord rec = new TBufFile.TBufRecord();
			rec.Time = t1;
			rec.Seccode = s1;
			rec.TransKind = (Solvelin.CSL.TbcTransKind)(short)(pack[idx+(k++)] + (pack[idx+(k++)]<<8));
			int tots1 = pack[idx+(k++)] + (pack[idx+(k++)]<<8); 
			if (pos-k != tots1*5) {
				throw new Exception("bad Buf len ${buflen}");
			}
			for (int nval = 0; nval < tots1; nval++) {
				int kind = pack[idx + (k++)];
				int val = pack[idx+(k++)] + (pack[idx+(k++)]<<8) + (pack[idx+(k++)]<<16) + (pack[idx+(k++)]<<24);
				rec.Values.Add(new Tuple<byte,int>((byte)kind,val));
				// Each value kind maps to its position in Values.
				rec.BvkIndex[(Solvelin.CSL.BrValKind)kind] = nval;
			}
			if (k!=pos) throw new Exception("bin2json oops ${pos} ${buflen}");
			return rec;
		}

		void sendRequest(StreamWriter writer,bool bin) {

			// Sends a newline-terminated ASCII line with "req", then 'b' or 'j', the received
			// count, the date and the batch limit.
			writer.Write("req {0} {1} {2} {3}\n",bin?'b':'j',recvRecs,recvDate,maxRecords);
			writer.Flush();
		}

		List<TBufFile.TBufRecord> recvBinBuffer(byte[] pack, int sent) {

			List<TBufFile.TBufRecord> tbuf = new List<TBufFile.TBufRecord>();
			int pos=0;
			// Records sit back to back, so each length byte gives the offset of the next. Records
			// of 25 and 15 bytes must fill exactly 40 bytes.
			for (int i = 0; i < sent; i++) {
				if (pos >= pack.Length) throw new Exception("binMode record " + i + " starts past end " + pack.Length);
				int kSize = pack[pos];			// the size of the packet is nice to have
				TBufFile.TBufRecord rec = bin2rec(pack, pos, pos+kSize);
				tbuf.Add(rec);
				pos += kSize;
			}
			if (pack.Length != pos) {
				throw new Exception("binMode bad total index ended at" + pos + " expected " + pack.Length);
			}
			return tbuf;
		}

		/// <summary>
		/// A maxrecs of zero or less keeps the current limit, and a negative pos keeps Position;
		/// the greeting must be read before the login is written.
		/// </summary>
		public void Connect(string host, int port, string ver,string user, string pass, int maxrecs, int pos=0) {

			if (maxrecs>0) maxRecords=maxrecs;
			if (pos>=0) recvRecs=pos;
			Logger.WriteVerbose("TBufTcp: Establishing connection to {0}", host);
			client.Connect(host, port);
			networkStream = client.GetStream();
			// Every later read on this stream, including the header lines, fails after 5000 ms
			// without data.
			networkStream.ReadTimeout=5000;
			Logger.WriteVerbose("TBufTcp: Connection established");
			writer = new System.IO.StreamWriter(networkStream,Encoding.ASCII);
			string line = recvLine(networkStream);
			Logger.WriteVerbose("TBufTcp: Connection: {0}", line);
			if (!line.StartsWith("hello")) throw new Exception("no hello given");
			writer.Write("login {0} {1} {2}\n",user,ver,pass);
			writer.Flush();
			Logger.WriteVerbose("TBufTcp: login sent");
			line = recvLine(networkStream);
			Logger.WriteVerbose("TBufTcp: login: {0}", line);
			if (!line.StartsWith("ok")) throw new Exception("login failed");
		}

		string recvLine(NetworkStream networkStream) {
			// The first byte is taken without checking it, so a line that starts with a newline
			// returns just that newline.
			string buf = "" + (char)networkStream.ReadByte();
			// The line ends at a newline, at 80 characters, or at end of stream; each read waits
			// for the next byte, subject to the same ReadTimeout.
			while ( buf.Length<80 ) {
				int b = networkStream.ReadByte();
				if (b < 0 || b=='\n') break;
				char c = (char)b;
				buf += c;
			}
			return buf;
		}

		/// <summary>
		/// Returns "reset", "idle", "ok" or "delay"; records has content only after a binary
		/// "take".
		/// </summary>
		public string GetRecords(out List<TBufFile.TBufRecord> records) {
			sendRequest(writer,binary);
			return recvReplies(networkStream,binary,out records);
		}

		string recvReplies(System.Net.Sockets.NetworkStream networkStream, bool binary, out List<TBufFile.TBufRecord> records) {
			records = new List<TBufFile.TBufRecord>();
			string line = recvLine(networkStream);
			Logger.WriteVerbose("TBufTcp: recv: {0}", line);
			// server responds with either
			// - 'newday' (restart since it's a new day)
			//	newday $tot $date
			//	(does not close)
			// - 'take' header
			//	take $tot from $pos sent $n size $bytes

			Match mnewday = Regex.Match(line, @"^newday (\d+) ([-\d]+)$");
			if (mnewday.Success) {
				int btot = Int32.Parse(mnewday.Groups[1].Value);
				string bday = mnewday.Groups[2].Value;
				// A new date restarts the count at zero, and the same date adopts the server's
				// count.
				if (recvDate != bday) {
					Logger.WriteVerbose("TBufTcp: RESET bufserv: newday ${0} count ${1}", recvDate, btot); // bufserv starts a new journal
					recvDate=bday;
					recvRecs=0;
				}
				else  {
					Logger.WriteVerbose("TBufTcp: RESET bufserv: same-day {0} count {1}, reset our count ${2}", recvDate,btot,recvRecs); // bufserv starts a new journal, reset our count
					recvRecs=btot;
				}
				return "reset";	// time to reset all our processing because of this new day
			}

			// The word "sent" is optional, so a header with or without it is read.
			Match m = Regex.Match(line, @"^take (\d+) from (\d+) (?:sent )?(\d+) size (\d+)$");
			if (!m.Success) throw new Exception("bad recv");
			int tot = Int32.Parse(m.Groups[1].Value);
			int start = Int32.Parse(m.Groups[2].Value);
			int sent = Int32.Parse(m.Groups[3].Value);
			int size = Int32.Parse(m.Groups[4].Value);
			lastTotal=tot;	// number buffered on server

			if (sent==0) {
				if ( size!=0 ) throw new Exception("Nothing sent ${sent} but has size=${size}");
				Logger.WriteVerbose("TBufTcp: No new records. Waiting. Total recs recv: {0}", recvRecs);
				return "idle";
			}

			if (sent > maxRecords) throw new Exception("bad recv, sent " + sent + " exceeds requested " + maxRecords);
			// A record's length fits in one byte, so each record holds at most 255 bytes; the long
			// cast keeps the product from overflowing.
			if (binary && size > (long)sent * 255) throw new Exception("bad recv, size " + size + " too large for " + sent + " records");

			byte[] pack = new Byte[size];
			int rsize = networkStream.Read(pack, 0, size);
			Logger.WriteVerbose("TBufTcp: read {0} bin bytes", rsize);
			// Read can return fewer bytes than asked, so it repeats until the block is full or the
			// stream ends.
			while (rsize<size) {
				Logger.WriteVerbose("TBufTcp: ***trying to read {0} MORE bytes****", size-rsize);
				int more = networkStream.Read(pack, rsize, size-rsize);
				if (more <= 0) break;
				rsize += more;
			}
			if (rsize != size) throw new Exception("bad recv input, read only " + rsize + " expected " + size);

			// With 120 records received, the server must report "from 121".
			if ( (recvRecs+1)!=start) throw new Exception("bad start ${start} expected ${recvRecs+1}");

			Logger.WriteVerbose("TBufTcp: recv {0} - tot={1}, from {2} sent={3}  pack={4}",line,tot,start,sent,rsize);

			if (binary)
				records = recvBinBuffer(pack, sent);
			recvRecs += sent;

			// This compares the record count with the total buffered on the server from this reply.
			if (recvRecs>=tot) return "ok";
			return "delay";
		}
	}
}
