// Tests of src/Remote.cs, each run as a user runs it: stubs/run with its arguments, the typed lines
// on standard input (ending with QUIT), then what the program prints and what the stand-in for the
// units logs. They share the stand-in's port, so they stay in one class and run one at a time.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temporary working directory
/// for the bank, point and command files it writes and the program saves, and its own quit value.
/// </summary>
public class RemoteTests : IDisposable {
  readonly string dir = Directory.CreateTempSubdirectory().FullName;
  // What Run types last; a test sets it to "" to end standard input without QUIT.
  string quit = "\nQUIT";

  /// <summary>
  /// Deletes the directory recursively, so files the program saved there during the test go with
  /// it.
  /// </summary>
  public void Dispose() => Directory.Delete(dir, true);

  /* Run */
  (string Out, string Log) Run(string input, params string[] args) {
    // Four directories up from the test assembly's directory is taken as the top that holds
    // stubs/run.
    string top = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    ProcessStartInfo si = new(Path.Combine(top, "stubs/run")) {
      WorkingDirectory = dir, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in args) si.ArgumentList.Add(a);
    using Process p = Process.Start(si);
    // Standard error is drained from the start so that a full pipe cannot stall the child; its
    // text is only taken after the run ends.
    var log = p.StandardError.ReadToEndAsync();
    StringBuilder sb = new();
    // Output is read one char at a time on its own thread, so Length can watch it grow while lines
    // are still being typed.
    Thread reader = new(() => {
      int c;
      while ((c = p.StandardOutput.Read()) >= 0) lock (sb) sb.Append((char)c);
    });
    reader.Start();
    // Locks sb because the reader thread appends to it at the same time.
    int Length() { lock (sb) return sb.Length; }
    // Run("") still types an empty line before QUIT, since "" plus "\nQUIT" splits into "" and
    // "QUIT"; WriteLine puts each newline back.
    foreach (var line in (input + quit).Split('\n')) {
      // As a person types: READ, SECRET and MONITOR wait until the output stands still, so that
      // the echoes of the previous command are in.
      if (line is "READ" or "SECRET" or "MONITOR")
        for (int n = 0; n == 0 || n != Length(); Thread.Sleep(500)) n = Length();
      // For READ, SECRET and MONITOR, the loop above samples Length every 500 ms until it is
      // non-zero and equal in two samples in a row, for example 40 then 40.
      p.StandardInput.WriteLine(line);
    }
    // End of input is what stops the program when quit is "".
    p.StandardInput.Close();
    // A run that hangs fails the test after 60 s instead of blocking the suite.
    Assert.True(p.WaitForExit(60000));
    // Joined after exit, so sb holds all output up to end of stream before it is returned.
    reader.Join();
    return (sb.ToString(), log.Result);
  }

  /* Write */
  void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

  [Fact]
  public void Start() {
    Assert.Contains("usage: remote", Run("", "--help").Out);
    Assert.StartsWith("Remote 1.0.0", Run("", "--version").Out);
    var (o, log) = Run("");
    Assert.Contains("free on /dev/ttyUSB9 \n", o);
    // With no arguments the log is framed by STOP at start and RUN at the end, while the empty
    // typed line sends nothing.
    Assert.Equal("STOP\nRUN\n", log);
    (o, log) = Run("", "keep");
    Assert.Contains("free on /dev/ttyUSB9 keep\n", o);
    // With keep, neither STOP nor RUN is sent.
    Assert.Equal("", log);
    // Standard input that ends without QUIT ends the program as QUIT does.
    quit = "";
    Assert.Equal("STOP\nSYNC\nRUN\n", Run("SYNC").Log);
  }

  [Fact]
  public void SendsColourInEachFormAndPrefix() {
    var (o, log) = Run("1-2-3-4\n5:10,20,30\n12ca\nSTORE 2\nblue\nA:blue\noff\nS:1,2,3\nM:1,2,3\nF:1,2,3");
    Assert.Contains(" stored 00-55-14-00", o);
    // After 5: the unit stays 5 for 12ca; STORE 2 and the name line after it send nothing; off
    // changes only the first byte, 00 to 80.
    Assert.Equal("STOP\nunit 0 01-02-03-04\nunit 5 00-0A-14-1E\nunit 5 00-55-14-00\nunit A 00-55-14-00\n" +
      "unit A 80-55-14-00\nSHIFT\nunit 0 00-01-02-03\nunit 0 20-01-02-03\nunit 0 40-01-02-03\nRUN\n", log);
  }

  [Fact]
  public void ModesSetFirstByte() {
    var (o, log) = Run("LUNE\n1,2,3\nM:1,2,3\nFINE\n1,2,3\nCIEL\n1,2,3", "keep");
    Assert.Contains(" mode to 10\n", o);
    // Under LUNE an M: prefix leaves the first byte at 10, while in CIEL mode above it gave 20.
    Assert.Equal("unit 0 10-01-02-03\nunit 0 10-01-02-03\nunit 0 30-01-02-03\nunit 0 00-01-02-03\n", log);
  }

  [Fact]
  public void ControlCommands() {
    Assert.Equal("SYNC\nSKIP\nSTOP\nRUN\nCHECK\n", Run("SYNC\nSKIP\nSTOP\nRUN\nCHECK", "keep").Log);
  }

  [Fact]
  public void Info() {
    string o = Run("0,0,0\nINFO\nLUNE\n100,-20,50\nINFO\n100,20,50\nINFO\nFINE\n1,2,3\nINFO\noff\nINFO").Out;
    Assert.Contains(" unit:0 data:00-00-00-00\n mode:CIEL(00) hue:0(0.00) sat:100.0%(1.00) val:100.0%(0.75)\n", o);
    Assert.Contains(" mode:LUNE(10) hue:100-120 cycle:8.0sec /blink\n", o);
    Assert.Contains(" mode:LUNE(10) hue:100-120 cycle:8.0sec\n", o);
    Assert.Contains(" mode:FINE(30) hue:1-2 offset:1.2%\n$ ", o);
    Assert.Contains(" data:80-01-02-03\n mode:OFF\n", o);
  }

  [Fact]
  public void ColourBank() {
    Write("b.bnk", "# two colours\n01-02-03-04 red\nFF-FF-FF-FF\n05-06-07-08\tgreen\n");
    string o = Run("BANK b\nCOLOR\n9-9-9-9\nSTORE 5\nblue\nDISP\nSAVECOL s\nmine\nSAVEALL a\n\nCLEAR\nDISP\nBANK s\nCOLOR").Out;
    // The all-FF line takes slot 1 and is not listed, so green shows as 2, yet after SAVECOL the
    // three colours list as 0, 1 and 2.
    Assert.Contains(" # two colours\n read 12 bytes 2 colors\n$   0 red              01-02-03-04\n  2 green            05-06-07-08\n", o);
    Assert.Contains("01-02-03-04-FF-FF-FF-FF-05-06-07-08-FF-FF-FF-FF\nFF-FF-FF-FF-09-09-09-09-FF", o);
    Assert.Equal("# mine\n01-02-03-04\tred\n05-06-07-08\tgreen\n09-09-09-09\tblue\n", File.ReadAllText(Path.Combine(dir, "s.bnk")));
    var all = File.ReadAllLines(Path.Combine(dir, "a.bnk"));
    Assert.Equal(16, all.Length);
    // a.bnk holds 16 lines of 16 bytes; its last byte is 01, where the displayed line checked next
    // ends in 00.
    Assert.Equal("FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-01", all[15]);
    Assert.Contains("FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-FF-00\n", o);
    Assert.EndsWith(" read 12 bytes 3 colors\n$   0 red              01-02-03-04\n  1 green            05-06-07-08\n" +
      "  2 blue             09-09-09-09\n$ ", o);
  }

  [Fact]
  public void RecordThenRead() {
    var (o, log) = Run("RECORD\n80\n1\n2\n3\n4\n5\nCLEAR\nREAD");
    Assert.Contains(" bank speed (24) : ", o);
    Assert.DoesNotContain("no valid data", o);
    Assert.EndsWith("FF-FF-FF-FF-FF-FF-FF-FF-FF-01-02-03-04-05-6A-80\n$ ", o);
    // The unit program adds all 256 received bytes and logs sum 0 when the total is a multiple of
    // 256.
    Assert.Contains("RECORD sum 0\nREAD\n", log);
  }

  [Fact]
  public void Secret() {
    Assert.Contains("$ stand-in for the light units\n", Run("SECRET").Out);
  }

  [Fact]
  public void Harmony() {
    Write("p.pnt", "# wider hue\n10,20,30,40,1000\n");
    var (o, log) = Run("0:0,0,0\n1:100,0,0\nHARMONY\nAESTHETIC\nPOINT p\nHARMONY\nPICKUP");
    Assert.Contains(" hue : *-83  132-146 165-171 189-203 252-*\n sat : *-40   59-70   88-94    *-*     *-*\n", o);
    Assert.Contains(" 0-1 h:Co s:A1 v:A2\n h:170 s:0 v:-20 c:5 -> 0.30 ambiguous\n", o);
    Assert.Contains("# wider hue\n setup new point\n$  hue : *-127 138-147 158-178 188-197 208-*\n", o);
    var m = Regex.Match(o, @" aesthetic \d\.\d\d\(\d+\) candidate (\S+)\n");
    Assert.True(m.Success, o);
    // The aesthetic candidate bytes are taken from the output and must be the last colour logged
    // for unit 1 before RUN.
    Assert.Contains("unit 1 " + m.Groups[1].Value + "\nRUN", log);
  }

  [Fact]
  public void CommandScripts() {
    Write("b.bnk", "01-02-03-04 red\n");
    Write("p.pnt", "# points\n");
    Write("t.cmd", "# script\nHELP3\n\ncommand t\nVERSION\n");
    var (o, log) = Run("COLOR", "SYNC;;CHECK;", "b.bnk", "p.pnt", "t.cmd");
    Assert.DoesNotContain(" ?", o);
    Assert.Contains(" read 4 bytes 1 colors\n", o);
    Assert.Contains("# points\n setup new point\n", o);
    Assert.Contains("# script\n $ HELP3\n< command list 3 >", o);
    Assert.Contains("Remote 1.0.0 (C)", o);
    Assert.Contains("  0 red ", o);
    // SYNC and CHECK each appear once, so the empty pieces between semicolons send nothing.
    Assert.Equal("STOP\nSYNC\nCHECK\nRUN\n", log);
  }

  [Fact]
  public void Monitor() {
    string o = Run("MONITOR\n3:4,5,6\nMONITOR\n0-0-0-0").Out;
    // 3:4,5,6 sends colour 00-04-05-06 as eight bytes with unit 3 in the top nibble, one nibble
    // each: 30 30 30 34 30 35 30 36, each shown in angle brackets.
    Assert.Contains(" <ON>\n$ $ <30>\n<30>\n<30>\n<34>\n<30>\n<35>\n<30>\n<36>\n", o);
    Assert.DoesNotContain("<", o.Split(" <OFF>")[1]);
  }

  [Fact]
  public void HelpVersionAndNames() {
    string o = Run("HELP\nHELP2\nHELP3\nVERSION\nHANAKO\nHASAKI\nTOKYO\nSUMIDA\nTARO").Out;
    foreach (var s in new[] { "< command list 1 >", "< command list 2 >", "< command list 3 >", "Remote 1.0.0 (C)",
        " my cute wife", " my hometown", " live in tokyo", " beautiful cherry", " my nickname" })
      Assert.Contains(s, o);
  }

  [Fact]
  public void ErrorPaths() {
    Write("x.bnk", "keep me\n");
    Write("bad.pnt", "1,2,x,4,5\n");
    var (o, log) = Run("14:1,2,3\nSTORE 63\n\nAESTHETIC 9\nCOLOR\nLUNE\n1,2,3\nHARMONY\nBANK none\nPOINT bad\nSAVECOL x\n\nn\nfoo");
    foreach (var s in new[] { " illegal unit\n", " illegal range\n", " illegal count\n", " no color stored\n",
        " sorry CIEL mode only\n", " bank error: ", " point error: ", " save cancel\n", " ?\n" })
      Assert.Contains(s, o);
    // Unit 14 is rejected, so nothing reaches every unit.
    Assert.DoesNotContain("unit A", log);
    // Answering n to the overwrite prompt leaves x.bnk as it was.
    Assert.Equal("keep me\n", File.ReadAllText(Path.Combine(dir, "x.bnk")));
  }
}
