/*
 * Measures what share of fixed-length reads cut from FASTA sequences occur more than once. Main
 * gathers the input files, picks how many leading bases to split reads by, and hands the files to
 * ReadRepCalculator. CalcRepeat makes one pass per prefix cluster. Each pass rereads every file
 * through FastaSeqReader, slices every window of both strands, and keeps the windows whose leading
 * bases code to that cluster. It counts them in a dictionary keyed by SeqUtility's packed form of
 * the remaining bases, and Main then reads the calculator's counters to print the repeat
 * percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SeqReadRepeat {
   class Program {
      static void Main(string[] args) {
         string filename = "xxx.fa";
         int nLen = 36;
         // -1 means the number of cluster bases is picked below from an estimate of the input
         // size.
         int nSliceBaseNum = -1;

         // Arguments are the input path or pattern, the read length and the number of cluster
         // bases; int.Parse throws on a non-numeric value.
         if (args.Length >= 1) {
            filename = args[0];
         } else {
            Console.WriteLine("No input sequence. Ex: SeqReadRepeat sequence.fasta 36");
            return;
         }
         if (args.Length >= 2) {
            nLen = int.Parse(args[1]);
         }
         if (args.Length >= 3) {
            nSliceBaseNum = int.Parse(args[2]);
         }

         List<string> filenames = new List<string>();
         // A '*' makes the argument a search pattern over the current directory; otherwise it is
         // one path.
         int nPos = filename.IndexOf('*');
         if (nPos >= 0)
            filenames = FindFilesInDir(filename);
         else
            filenames.Add(filename);
         if (nSliceBaseNum == -1) {
            List<string> listSeqsForBaseDetect = new List<string>();
            foreach (string fn in filenames) {
               FastaSeqReader fsr = new FastaSeqReader(fn);
               List<Sequence> seqs = fsr.GetAllSequence();
               fsr.Close();
               foreach (Sequence s in seqs) {
                  listSeqsForBaseDetect.Add(s.bases);
               }
            }
            // Total bases times read length times 2. For 10,000,000 bases and nLen 36 that is
            // 720,000,000, under the first limit, so there is one pass with no cluster bases. For
            // 100,000,000 bases it is 7.2e9, which gives 2 cluster bases, i.e. 16 passes.
            long nBytes = 0;
            foreach (string seq in listSeqsForBaseDetect) {
               nBytes += (long)seq.Length * nLen * 2;
            }


            // Each step up adds one cluster base, which multiplies the passes over the input by
            // four while each pass keeps only the reads with one given prefix.
            if (nBytes < 1000000000) //1G内存
               nSliceBaseNum = 0;
            else if (nBytes < 4 * 1000000000L) //4G 内存
               nSliceBaseNum = 1;
            else if (nBytes < 16 * 1000000000L)  //16G内存
               nSliceBaseNum = 2;
            else if (nBytes < 25600000000L)
               nSliceBaseNum = 3;
            else if (nBytes < 51200000000L)
               nSliceBaseNum = 4;
            else
               nSliceBaseNum = 5;
         }

         ReadRepCalculator readRep = new ReadRepCalculator(filenames);
         long nRepeats = readRep.CalcRepeat(nLen, nSliceBaseNum);
         long nAllReads = readRep.GetReadNum();
         // 100.0 makes the division floating point; with no reads at all the result is NaN rather
         // than an exception.
         var fRepeatPercent = 100.0 * nRepeats / nAllReads;
         Console.WriteLine("(Repeats={0} AllReads={1})of Length= {2} = {3}%",
            nRepeats, nAllReads, nLen, fRepeatPercent);
      }

      /// <summary>
      /// Returns the full paths of matches in the current working directory only, or an empty list
      /// when nothing matches.
      /// </summary>
      private static List<string> FindFilesInDir(string searchPattern) {
         DirectoryInfo di = new DirectoryInfo(Environment.CurrentDirectory);
         FileInfo[] fInfo = di.GetFiles(searchPattern);
         List<string> plasmidFiles = new List<string>();
         foreach (FileInfo f in fInfo)
            plasmidFiles.Add(f.FullName);
         return plasmidFiles;
      }
   }


   public static class SeqUtility {
      /// <summary>
      /// Reverses first and then swaps A/T and C/G; N and any other character pass through
      /// unchanged. Example: "AACG" becomes "CGTT".
      /// </summary>
      public static string ReverseComplement(string x) {
         char[] n = x.ToCharArray();
         Array.Reverse(n);
         for (int i = 0; i < n.Length; i++) {
            switch (n[i]) {
               case 'A':
                  n[i] = 'T';
                  break;
               case 'C':
                  n[i] = 'G';
                  break;
               case 'G':
                  n[i] = 'C';
                  break;
               case 'T':
                  n[i] = 'A';
                  break;
               case 'N':
                  n[i] = 'N';
                  break;
               default:
                  break;
            }
         }
         return new string(n);
      }

      /// <summary>
      /// Packs the first nLen bases into an int, two bits each with the first base highest, using
      /// A=0, T=1, C=2, G=3 (an order unlike CompactCharArray); N counts as A. Example: "CG" gives
      /// 2, then 2*4+3 = 11. Values run from 0 to 4^nLen-1, the cluster numbers CalcRepeat loops
      /// over, and seq must hold at least nLen characters.
      /// </summary>
      public static int HeadCode(String seq, int nLen) {
         int n = 0;
         for (int i = 0; i < nLen; i++) {
            n <<= 2;
            switch (seq[i]) {
               case 'A':
                  break;
               case 'C':
                  n += 2;
                  break;
               case 'G':
                  n += 3;
                  break;
               case 'T':
                  n += 1;
                  break;
               case 'N':
                  break;
            }
         }

         return n;
      }

      /// <summary>
      /// Inverts CompactCharArray: each char minus 1 is split into base-4 digits from 4096 down to
      /// 1, seven bases per char. It stops once nlen bases are written, so the padding in the last
      /// char is dropped.
      /// </summary>
      public static string DecompactCodedString(string seq, int nlen) {
         char[] chArray = new char[nlen];
         int j = 0;
         for (int i = 0; i < seq.Length; i++) {
            int w = seq[i] - 1;
            for (int b = 1 << (2 * 6); b >= 1 && j < nlen; b >>= 2, j++) {
               var n = w / b;
               switch (n) {
                  case 0:
                     chArray[j] = 'A';
                     break;
                  case 1:
                     chArray[j] = 'C';
                     break;
                  case 2:
                     chArray[j] = 'G';
                     break;
                  case 3:
                     chArray[j] = 'T';
                     break;
               };
               w -= n * b;
            }
         }
         return new string(chArray);
      }

      public static string CompactCodedString(string seq) {
         return new string(CompactCharArray(seq));
      }

      //每7个碱基编码为一个char，每个碱基占两位，第一个碱基在最高位，编码值再加1。
      public static char[] CompactCharArray(string seq) {
         // Rounds up: 36 bases need 6 chars, the last holding only one base.
         char[] chArray = new char[(seq.Length + 6) / 7];
         int j = 0;
         for (int i = 0; i < chArray.Length; i++) {
            // Starting at 1 keeps every char above zero; the largest value is 1+3*5461 = 16384.
            int w = 1;
            // b walks 4096, 1024, ..., 1, seven places. A short last group leaves its lower places
            // at zero, the same as A, which does not clash when all compared keys have the same
            // length. Example: "ACGTACG" gives 1+1024+512+192+4+2 = 1735.
            for (int b = 1 << (2 * 6); b >= 1 && j < seq.Length; b >>= 2, j++) {
               switch (seq[j]) {
                  case 'A': break;
                  case 'C': w += b; break;
                  case 'G': w += b * 2; break;
                  case 'T': w += b * 3; break;
                  // Characters other than A, C, G and T add nothing, so they encode like A.
                  default:
                     break;
               };
            }
            chArray[i] = (char)w;
         }
         return chArray;
      }
   }

   /// <summary>
   /// Reads FASTA records one at a time, keeping the header line already read so the next call
   /// knows where its record starts.
   /// </summary>
   public class FastaSeqReader {
      private Stream stream;
      private StreamReader sr;
      private string nextCaption;
      public FastaSeqReader(string filename) {
         stream = File.OpenRead(filename);
         sr = new StreamReader(stream, Encoding.ASCII);
         // The first line is taken as the first header without checking for '>'; an empty file
         // leaves it null, so GetSequence returns null at once.
         nextCaption = sr.ReadLine();
      }

      public Sequence GetSequence() {
         if (nextCaption == null)
            return null;
         StringBuilder sb = new StringBuilder();

         Sequence s = new Sequence();
         s.caption = nextCaption;
         var nextbases = sr.ReadLine();
         // The next '>' header ends the record; blank lines add nothing. Lines are upper-cased so
         // lowercase bases match the A/C/G/T/N cases.
         while (nextbases != null && (nextbases.Length == 0 ||
                nextbases[0] != '>')) {
            sb.Append(nextbases.ToUpper());
            nextbases = sr.ReadLine();
         }
         // Holds the header that stopped the loop, or null at end of file.
         nextCaption = nextbases;
         s.bases = sb.ToString();
         return s;
      }

      public List<Sequence> GetAllSequence() {
         List<Sequence> LS = new List<Sequence>();
         // Records with no bases are kept too; they add no reads.
         for (var s = GetSequence(); s != null; s = GetSequence()) {
            LS.Add(s);
         }
         return LS;
      }

      public void Close() {
         // Closing the reader also closes the underlying file stream.
         sr.Close();
      }

   }

   /// <summary>
   /// One FASTA record: caption is the whole header line, '&gt;' included, and bases is the
   /// upper-cased join of its lines.
   /// </summary>
   public class Sequence {
      public string caption;
      public string bases;
   }

   /// <summary>
   /// Counts repeated reads in cluster passes and keeps the totals in counters read by the getters.
   /// </summary>
   class ReadRepCalculator {
      private List<string> listFiles;
      /// <summary>
      /// Total reads counted, distinct reads, and occurrences of reads seen at least twice.
      /// </summary>
      private long nReadNum = 0, nIDNum = 0, nRepeatNum = 0;
      /// <summary>
      /// Occurrences of reads seen exactly twice, so each such read adds 2.
      /// </summary>
      private long nTwoNum = 0;

      public ReadRepCalculator(List<string> files) {
         listFiles = files;
      }

      /// <summary>
      /// Builds the count dictionary for one cluster by rereading every file from the start; only
      /// reads whose first nClusterBases code to nCode are kept.
      /// </summary>
      private Dictionary<string, int> SliceReads(int nLen, int nCode, int nClusterBases) {
         Dictionary<string, int> dictRead = new Dictionary<string, int>();

         foreach(string f in listFiles) {
            FastaSeqReader sr = new FastaSeqReader(f);
            var seq = sr.GetSequence();
            while(seq != null) {
               SliceReadsPerSequence(dictRead, seq.bases, nLen, nCode, nClusterBases);
               seq = sr.GetSequence();
            }
            sr.Close();
         }
         return dictRead;
      }

      /// <summary>
      /// Counts every nLen window of the sequence and of its reverse complement, so each position
      /// yields two reads; a sequence shorter than nLen adds none.
      /// </summary>
      private void SliceReadsPerSequence(Dictionary<string, int> dictRead, string sequence, int nLen, int nCode, int nClusterBases) {
         //切分原始序列
         for (int i = 0; i <= sequence.Length - nLen; i++) {
            string sRead = sequence.Substring(i, nLen);
            // LastIndexOf finds the N nearest the window's end; moving i there and letting the
            // loop add one starts the next window just past it. Example: with nLen 5 and an N at
            // offset 3 of the window at 10, the next window is at 14, skipping windows 11 to 13,
            // which all hold that N.
            int QueryN = sRead.LastIndexOf('N'); //0-based
            if (QueryN >= 0) {
                              //把包含N的序列整个跳过去
               i = i + QueryN;
               continue;
            } else {
               //符合条件的序列加入统计
               int nt = SeqUtility.HeadCode(sRead, nClusterBases);
               if (nt == nCode) {
                  // The prefix is left out of the key because every read kept in this pass shares
                  // it.
                  string seqRest = sRead.Substring(nClusterBases);
                  string seqCoded = SeqUtility.CompactCodedString(seqRest);
                  if (!dictRead.ContainsKey(seqCoded)) {
                     dictRead.Add(seqCoded, 1);
                  } else {
                     dictRead[seqCoded] = dictRead[seqCoded] + 1;
                  }
               }
            }
         } //for i

         //切分反向互补序列
         var seqRC = SeqUtility.ReverseComplement(sequence);
         for (int i = 0; i <= seqRC.Length - nLen; i++) {
            string sRead = seqRC.Substring(i, nLen);
            int QueryN = sRead.LastIndexOf('N'); //0-based
            if (QueryN >= 0) {
                              //把包含N的序列整个跳过去
               i = i + QueryN;
               continue;
            } else {
               //符合条件的序列加入统计
               int nt = SeqUtility.HeadCode(sRead, nClusterBases);
               if (nt == nCode) {
                  string seqRest = sRead.Substring(nClusterBases);
                  string seqCoded = SeqUtility.CompactCodedString(seqRest);
                  if (!dictRead.ContainsKey(seqCoded)) {
                     dictRead.Add(seqCoded, 1);
                  } else {
                     dictRead[seqCoded] = dictRead[seqCoded] + 1;
                  }
               }
            }
         } //for i	
      }

      public long GetReadNum() {
         return nReadNum;
      }
      public long GetRepeatNum() {
         return nRepeatNum;
      }
      public long GetTwoNum() {
         return nTwoNum;
      }

      /// <summary>
      /// Runs 4^nClusterBases passes, each building and tallying one cluster's dictionary. Memory
      /// holds one cluster at a time, while the files are read that many times. Only nReadNum and
      /// nIDNum are reset here. Returns the total occurrences of reads seen at least twice.
      /// </summary>
      public long CalcRepeat(int nLen, int nClusterBases) {
         int nNumClusters = 1;
         long[] nStat = new long[1000 + 1];
         for (int i = 0; i < nClusterBases; i++) {
            nNumClusters *= 4;
         }
         List<int> suppList = new List<int>();
         nReadNum = nIDNum = 0;
         if (nNumClusters > 1)  Console.Write("{0} Clusters:", nNumClusters);
         for (int i = 0; i < nNumClusters; i++) {
            if (nNumClusters > 1) Console.Write("{0} ", i);
            Dictionary<string, int> dictReads = SliceReads(nLen, i, nClusterBases);

            foreach (KeyValuePair<string, int> pair in dictReads) {
               int nSameNum = pair.Value;
               // Counts up to 1000 go into the histogram at their own index; larger ones are kept
               // one by one in suppList.
               if (nSameNum <= 1000) {
                  nStat[nSameNum] = nStat[nSameNum] + 1;
               } else {
                  suppList.Add(nSameNum);
               }

               nIDNum++;
               nReadNum += nSameNum;
               // A read seen 3 times adds 3 here and 3 to nReadNum; a read seen once adds only 1
               // to nReadNum.
               if (nSameNum >= 2)
                  nRepeatNum += nSameNum;

               if (nSameNum == 2)
                  nTwoNum += nSameNum;
            }
         }

         Console.WriteLine();

         return nRepeatNum;
      }
   }
}
