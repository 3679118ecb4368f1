/*
 * Runs the program's entry point end to end with arguments and captures what it prints to the
 * console. Each test gets its own temporary directory holding a.fa, which the constructor makes
 * current and Dispose restores and deletes. Run redirects Console.Out and restores it in a finally
 * block, so a failing run does not leave output redirected for later tests.
 */
using System;
using System.IO;
using Xunit;

namespace SeqReadRepeat.Tests {
   // Swaps the console and the current directory, so all tests that do so stay in this class.
   public class MainTests : IDisposable {
      private readonly string oldDir = Environment.CurrentDirectory;
      private readonly string dir = Directory.CreateTempSubdirectory().FullName;

      public MainTests() {
         Environment.CurrentDirectory = dir;
         // The second record spans two lines with NN in between, giving pieces of 16, 8 and 8
         // bases.
         File.WriteAllText("a.fa", ">a\nACGTACGTACGTAAAC\n>b\nacgtacgt\nNNacgtacgt\n");
      }

      public void Dispose() {
         Environment.CurrentDirectory = oldDir;
         Directory.Delete(dir, true);
      }

      private static string Run(params string[] args) {
         var oldOut = Console.Out;
         var sw = new StringWriter();
         Console.SetOut(sw);
         try {
            // The arguments are wrapped as one object element so the array binds to Main's single
            // string[] parameter; null is the target because the entry point is static.
            typeof(SeqUtility).Assembly.EntryPoint.Invoke(null, new object[] { args });
         } finally {
            Console.SetOut(oldOut);
         }
         return sw.ToString();
      }

      [Fact]
      public void NoArgumentPrintsUsage() {
         Assert.Equal("No input sequence. Ex: SeqReadRepeat sequence.fasta 36" + Environment.NewLine, Run());
      }

      [Fact]
      public void CountsReadsOfBothStrandsSkippingN() {
         // The 16-base record gives 13 windows of length 4, and each 8-base run beside NN gives 5,
         // so 23 per strand and 46 for both strands.
         Assert.Contains("(Repeats=40 AllReads=46)of Length= 4 = 86.95", Run("a.fa", "4"));
      }

      [Fact]
      public void ClusterCountKeepsTotals() {
         var output = Run("a.fa", "4", "2");
         Assert.StartsWith("16 Clusters:0 1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 ", output);
         Assert.Contains("(Repeats=40 AllReads=46)", output);
      }

      [Fact]
      public void WildcardCountsEveryMatchingFileTogether() {
         // a.fa holds both records; matching it as well would double every count.
         File.WriteAllText("one.fasta", ">a\nACGTACGTACGTAAAC\n");
         File.WriteAllText("two.fasta", ">b\nacgtacgtNNacgtacgt\n");
         Assert.Contains("(Repeats=40 AllReads=46)", Run("*.fasta", "4"));
      }

      [Fact]
      public void RecordsAfterBlankLineOrEmptyRecordAreCounted() {
         File.WriteAllText("b.fa", ">s3\nGGGGGGGGGGGG\n\n>s4\nACGTACGTACGT\n>empty\n>s5\nTTTT\n");
         // Windows of length 4 are 9, 9 and 1, so 19 per strand and 38 in all; the blank line and
         // the empty record add none.
         Assert.Contains("(Repeats=36 AllReads=38)", Run("b.fa", "4"));
         Assert.Contains("(Repeats=36 AllReads=38)", Run("b.fa", "4", "1"));
         // The memory estimate reads the records through GetAllSequence.
         var fsr = new FastaSeqReader("b.fa");
         Assert.Equal("GGGGGGGGGGGGACGTACGTACGTTTTT", string.Concat(fsr.GetAllSequence().ConvertAll(s => s.bases)));
         fsr.Close();
      }

      [Fact]
      public void PackedReadUnpacksToTheSameRead() {
         Assert.Equal("ACGTTGCAAC", SeqUtility.DecompactCodedString(SeqUtility.CompactCodedString("ACGTTGCAAC"), 10));
      }
   }
}
