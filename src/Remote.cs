/*
 * Runs an interactive console that drives numbered color units over a serial port at 19200 baud,
 * 8N1. Main turns the command line into a queue of ';'-separated commands, opens the port, starts
 * Read on a second thread and then dispatches each queued or typed command by its first word. The
 * two threads share the 256-byte send image and the _continue, _store, _listen and _rc flags: READ
 * and SECRET set _rc and _store so that Read copies the reply into send, while RECORD writes the
 * whole image out with a checksum. Colors are kept in color and sent as nibble pairs tagged with
 * the unit. Local functions turn them into hue, chroma and value rows in munsell, which HARMONY,
 * AESTHETIC and PICKUP compare against the point threshold table.
 */
using System;
using System.Collections.Generic;
using Thread = System.Threading.Thread;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

class Remote {
  /// <summary>
  /// Pairs a color name with the bank slot whose four bytes in send hold it; slot n covers
  /// send[n*4] to send[n*4+3].
  /// </summary>
  public struct Label {
    public string Name {get; }
    public int Slot {get; }
    public Label(string s, int n) {
      Name = s; Slot = n;
    }
  }
  /// <summary>
  /// _continue ends both the command loop and the Read thread; _listen makes Read echo incoming
  /// bytes; _store makes Read copy incoming bytes into send.
  /// </summary>
  static bool _continue, _listen, _store;
  /// <summary>
  /// Write position for Read while _store is set; a negative start makes Read drop that many
  /// leading bytes before it stores at send[0].
  /// </summary>
  static int _rc;
  /// <summary>
  /// Shared bank image: four bytes per color slot, settings bytes 249 to 253, checksum at 254 and
  /// config byte at 255. Every reset fills it with 0xFF and sets the config byte to 0.
  /// </summary>
  static readonly byte[] send = new byte[256];
  static readonly SerialPort _serialPort = new();
  static void Main() {
    // Read is created here but started only after the port opens, because it reads _serialPort in
    // a loop.
    Thread s = new(Read);
    // Last color sent or loaded: mode byte, then three parameters. INFO, STORE, PICKUP and the
    // Munsell helpers all read it.
    byte[] color = new byte[4];
    // One row per unit (0 to 13, plus 14 for all units): hue on a 0 to 299 circle, chroma and
    // value, where 100 prints as 1.00.
    int[,] munsell = new int[15,3];
    // Rank labels, indexed by the position that measure finds in a threshold row.
    var rank = new string[] { "Id", "A1", "Si", "A2", "Co" };
    var target = new string[] { " h:", " s:", " v:" };
    // Rows 0 to 2 are ascending difference thresholds for hue, chroma and value, each ending in
    // 1000 so that measure finds a position for any smaller gap. Rows 3 to 5 give the score for
    // each of those five positions. POINT can replace them.
    var point = new int[6][];
    point[0] = new int[] { 3, 21, 36, 84, 1000 };
    point[1] = new int[] { 3, 20, 32, 50, 1000 };
    point[2] = new int[] { 1,  5, 15, 25, 1000 };
    point[3] = new int[] { 150, 0, 110, 65, 170};
    point[4] = new int[] {  80, 0,  10,  0,  40};
    point[5] = new int[] {-130,-100, 70,-20, 370};

    // Queue of ';'-separated commands that runs before the console is read.
    string once = "";
    bool keep = true;
    string[] ps = SerialPort.GetPortNames();
    if (ps.Length == 0) {
      Console.WriteLine("serial port not found");
      Environment.Exit(-1);
    }
    // The default port is the last name returned; a later bare argument overrides it.
    string port = ps.Last();
    ps = Environment.GetCommandLineArgs();
    if (ps.Length > 1) {
      if (ps[1].Equals("--help")) {
        Console.WriteLine("usage: remote [port name] [bank file] [point file]");
        Environment.Exit(0);
      }
      if (ps[1].Equals("--version")) {
        Console.WriteLine(GetVersion());
        Environment.Exit(0);
      }
      // Each argument is sorted by its content: the word keep clears keep, anything with ';'
      // replaces the queue, and .bnk, .pnt or .cmd names queue BANK, POINT or COMMAND. Anything
      // else names the port; for example, remote COM3 a.bnk queues "bank a.bnk;".
      foreach (var p in ps[1..]) {
        if (p.ToLower().Equals("keep")) keep = false;
        else if (p.Contains(';')) once = p;
        else if (p.ToLower().Contains(".bnk")) once += "bank " + p + ";";
        else if (p.ToLower().Contains(".pnt")) once += "point " + p + ";";
        else if (p.ToLower().Contains(".cmd")) once += "command " + p + ";";
        else port = p;
      }
    }
    try {
      _serialPort.PortName = port;
      _serialPort.BaudRate = 19200;
      _serialPort.Parity = Parity.None;
      _serialPort.DataBits = 8;
      _serialPort.StopBits = StopBits.One;
      _serialPort.Handshake = Handshake.None;
      _serialPort.ReadTimeout = 500;
      _serialPort.WriteTimeout = 500;
      _serialPort.Open();
      // _continue must be true before Read starts, otherwise its loop exits at once.
      _continue = true;
      _listen = _store = false;
      s.Start();
    }
    catch (Exception e) {
      Console.WriteLine(e.Message);
      Environment.Exit(-1);
    }
    Console.WriteLine("Ciel&Lune {0} free on {1} {2}",
      GetVersion(), port, keep ? "" : "keep");
    Console.WriteLine("Type QUIT to exit, HELP to display commands");

    byte[] at = new byte[8];
    List<Label> names = new();
    // Initial image: every slot empty (0xFF) and the config byte 0.
    Array.Fill<byte>(send, 0xff);
    send[255] = 0;
    // With keep set, the units get 0xF3 0xF1 here and 0xF7, the RUN code, on exit.
    if (keep) {
      at[0] = 0xf3;
      at[1] = 0xf1; // STOP
      _serialPort.Write(at, 0, 2);
    }
    // Holds the mode bits that comma-form colors copy into color[0].
    byte mode = 0;
    // Target unit for color commands; 14 addresses all units.
    int unit = 0;

    while (_continue) {
      try {
        string message;
        // Queued commands take priority; closed console input turns into QUIT.
        if (once.Equals("")) {
          Console.Write("$ ");
          message = Console.ReadLine() ?? "QUIT";
        }
        else {
          // Commands queued in once are separated by ';'. A last piece with no separator is taken
          // whole.
          int sep = once.IndexOf(';');
          if (sep >= 0) {
            message = once[..sep];
            once = once[(sep+1)..];
            Console.WriteLine(" $ " + message);
          }
          else {
            message = once;
            once = "";
          }
        }
        string[] cs;
        int p, cm;
        // Only the first word is upper-cased for dispatch; arguments keep their case because
        // GetSecond re-splits the raw message.
        switch (message.ToUpper().Split(' ')[0]) {
          case "QUIT": _continue = false; break;
          case "SYNC":
            at[0] = 0xf0;
            _serialPort.Write(at, 0, 1);
            break;
          case "CIEL":
            // The 0x4F mask keeps bit 0x40 and the low nibble while it clears 0x10 and 0x20, so
            // CIEL clears both, LUNE sets 0x10 and FINE sets 0x30.
            mode &= 0x4f;
            Console.WriteLine(" mode to {0}", mode.ToString("X2"));
            break;
          case "LUNE":
            mode = (byte)((mode & 0x4f) | 0x10);
            Console.WriteLine(" mode to {0}", mode.ToString("X2"));
            break;
          case "FINE":
            mode = (byte)((mode & 0x4f) | 0x30);
            Console.WriteLine(" mode to {0}", mode.ToString("X2"));
            break;
          case "SKIP":
            at[0] = 0xf3;
            at[1] = 0xf0;
            _serialPort.Write(at, 0, 2);
            break;
          case "STOP":
            at[0] = 0xf3;
            at[1] = 0xf1;
            _serialPort.Write(at, 0, 2);
            break;
          case "BANK":
            string file = GetSecond(message, "file");
            // An empty answer abandons the command without a message.
            if (file.Length == 0) continue;
            // BankFile replaces both send and names; a negative count means it has already printed
            // the error.
            int c = BankFile(file, names);
            if (c < 0) break;
            Console.WriteLine(" read {0} bytes {1} colors", c, names.Count);
            break;
          case "STORE":
            string number = GetSecond(message, "bank number");
            if (number.Length == 0) continue;
            Console.Write("color : ");
            string name = Console.ReadLine();
            // Int16.Parse throws on a non-number; the catch at the end of the loop prints the
            // message.
            int loc = Int16.Parse(number);
            if (loc < 0 || loc > 62) throw new Exception(" illegal range");
            // Any old name for the slot is dropped first. An empty name then leaves the slot
            // unnamed.
            names.RemoveAll(x => x.Slot == loc);
            // The color copied is the last one sent or loaded, not one read back from a unit.
            Array.Copy(color, 0, send, loc*4, 4);
            if (! name.Equals(""))
              {names.Add(new Label(name, loc)); names.Sort((a,b) => a.Slot - b.Slot); }
            Console.WriteLine(" store {0}", BitConverter.ToString(color));
            break;
          case "SAVECOL":
            file = GetSecond(message, "file");
            if (file.Length == 0) continue;
            Console.Write(" comment : ");
            string comment = Console.ReadLine();
            // A name with no dot gets .bnk, the same default that BankFile adds on load.
            if (!file.Contains('.')) file += ".bnk";
            // ExistCheck returns true only when the user answers no.
            if (ExistCheck(file)) break;
            using (StreamWriter sw = new(file)) {
              if (! comment.Equals("")) sw.WriteLine("# " + comment);
              // Only the first 32 slots (128 bytes) are written. Slots whose first byte is 0xFF
              // are treated as empty and skipped. Names are matched against the slot i/4; BANK
              // assigns the row's position on reload.
              for (int i = 0; i < 128; i += 4)
                if (send[i] != 255) {
                  sw.Write(BitConverter.ToString(send[i..(i+4)]));
                  if (names.Exists(x => x.Slot == i/4))
                    sw.Write("\t{0}", names.Find(x => x.Slot == i/4).Name);
                  sw.WriteLine();
                }
            }
            Console.WriteLine(" color bank saved");
            break;
          case "SAVEALL":
            file = GetSecond(message, "file");
            if (file.Length == 0) continue;
            Console.Write(" comment : ");
            comment = Console.ReadLine();
            if (!file.Contains('.')) file += ".bnk";
            if (ExistCheck(file)) break;
            using (StreamWriter bw = new(file)) {
              if (! comment.Equals("")) bw.WriteLine("# " + comment);
              // 16 rows of 16 bytes cover the whole image, including settings, checksum and config
              // byte; BankFile reads them back in the same order.
              for (int i = 0; i < 256; i += 16)
                bw.WriteLine(BitConverter.ToString(send[i..(i+16)]));
            }
            Console.WriteLine(" all bank saved");
            break;
          case "READ":
            // Names are dropped because the incoming image replaces every slot.
            names.Clear();
            at[0] = 0xf6;
            _serialPort.Write(at, 0, 1);
            // With _rc at -1, Read discards the first reply byte, then stores 256 bytes into
            // send[0..255] and clears _store after send[255]. If _store is still set after two
            // seconds, fewer than 257 bytes arrived.
            _rc = -1; _store = true;
            Thread.Sleep(2000);
            if (_store) {
              _store = false;
              Console.WriteLine(" no valid data");
            }
            else {
              int nb = 0;
              foreach (byte b in send) {
                Console.Write(b.ToString("X2"));
                if (++nb % 16 == 0) Console.WriteLine();
                else Console.Write("-");
              }
            }
            break;
          case "SECRET":
            names.Clear();
            // Only the first 128 bytes are preset to 0xFF, so the text below stops at the first
            // byte the reply did not overwrite.
            Array.Fill(send, (byte)255, 0, 128);
            at[0] = 0xf3;
            // The 0xF3 code goes out twice, as two single-byte writes.
            _serialPort.Write(at, 0, 1);
            _serialPort.Write(at, 0, 1);
            // With _rc at -2, Read drops two reply bytes before it stores.
            _rc = -2; _store = true;
            Thread.Sleep(2000);
            _store = false;
            string ascii = "";
            // The text ends at the first 0xFF; zero bytes are skipped.
            foreach (byte b in send)
              if (b == 255) break;
              else if (b != 0) ascii += (char)b;
            Console.WriteLine(ascii);
            // The image is reset afterwards because the reply has overwritten it.
            Array.Fill<byte>(send, 0xff);
            send[255] = 0;
            break;
          case "DISP":
            int p1 = 0;
            foreach (byte b in send) {
              Console.Write(b.ToString("X2"));
              if (++p1 % 16 == 0) Console.WriteLine();
              else Console.Write("-");
            }
            break;
          case "COLOR":
            byte[] stored = new byte[4];
            if (names.Count == 0) throw new Exception(" no color stored");
            foreach (Label x in names) {
              Console.Write(" {0,2} {1,-16} ", x.Slot, x.Name);
              Array.Copy(send, x.Slot*4, stored, 0, 4);
              Console.WriteLine(BitConverter.ToString(stored));
            }
            break;
          case "INFO":
            // Unit 14 is the all-units target, so it prints as A.
            Console.WriteLine((unit == 14 ? " unit:A" : " unit:"+unit)+" data:"+BitConverter.ToString(color));
            // color[0] selects the layout: bit 0x80 means off, bit 0x10 clear means CIEL, 0x10 set
            // with 0x20 clear means LUNE, and both set means FINE.
            if ((color[0] & 0x80) != 0) {
              Console.WriteLine(" mode:OFF");
              break;
            }
            if ((color[0] & 0x10) == 0) {
              Console.Write(" mode:CIEL("+color[0].ToString("X2")+")");
              Console.Write(" hue:"+color[1]+"("+(munsell[unit,0]/100f).ToString("0.00")+")");
              // Saturation and value bytes count down: byte 0 is 100% and byte 64 gives
              // (256-64)/256 = 75.0%. The bracketed figures are the munsell row for the current
              // unit divided by 100.
              float sr = (256f - color[2])/256f;
              float vr = (256f - color[3])/256f;
              Console.Write(" sat:"+(sr*100f).ToString("0.0")+"%("+(munsell[unit,1]/100f).ToString("0.00")+")");
              Console.WriteLine(" val:"+(vr*100f).ToString("0.0")+"%("+(munsell[unit,2]/100f).ToString("0.00")+")");
              break;
            }
            if ((color[0] & 0x20) == 0) {
              // color[2] is read as signed: 200 becomes -56, which gives a hue range of color[1]
              // to color[1]+56 and the blink flag.
              int d = color[2] < 128 ? color[2] : color[2] - 256;
              int e = color[1] + Math.Abs(d);
              Console.Write(" mode:LUNE("+color[0].ToString("X2")+")");
              Console.Write(" hue:"+color[1]+"-"+e);
              // color[3] scales up to about 41 seconds: 128 gives 20.5 sec.
              Console.Write(" cycle:"+(color[3]*41f/256f).ToString("0.0")+"sec");
              Console.WriteLine(d >= 0 ? "" : " /blink");
              break;
            }
            Console.Write(" mode:FINE("+color[0].ToString("X2")+")");
            Console.Write(" hue:"+color[1]+"-"+color[2]);
            // An offset byte of 128 gives 50.0%.
            Console.WriteLine(" offset:"+(color[3]*100f/256f).ToString("0.0")+"%");
            break;
          case "CLEAR":
            Array.Fill<byte>(send, 0xff);
            send[255] = 0;
            names.Clear();
            break;
          case "CHECK":
            at[0] = 0xf2;
            _serialPort.Write(at, 0, 1);
            break;
          case "COMMAND":
            string fname = GetSecond(message, "file");
            // The file's commands go ahead of whatever is still queued, so they run next.
            if (fname.Length != 0) once = loadCommand(fname) + once;
            break;
          case "POINT":
            fname = GetSecond(message, "file");
            if (fname.Length == 0) continue;
            // loadPoint prints its own error and returns -1.
            if (loadPoint(fname) != 0) break;
            Console.WriteLine(" setup new point");
            break;
          case "RECORD":
            Console.Write("config "+send[255].ToString("X2")+" -> ");
            string data = Console.ReadLine();
            // An empty answer keeps the current config byte; a non-hex answer abandons RECORD
            // before anything is sent.
            if (data != "") {
              try {
                send[255] = (byte)Convert.ToInt16(data, 16);
              }
              catch { continue; }
            }
            // Bit 0x80 of the config byte asks for the settings bytes, and bit 0x02 set skips the
            // three speed prompts. The bracketed figures are only prompt text. Each answer is cut
            // to a byte by the cast, so 300 stores 44.
            if ((send[255] & 0x80) != 0) {
              if ((send[255] & 0x02) == 0) {
                Console.Write(" bank speed (24) : ");
                data = Console.ReadLine();
                if (data != "") send[249] = (byte)Int16.Parse(data);
                Console.Write(" motor speed (8) : ");
                data = Console.ReadLine();
                if (data != "") send[250] = (byte)Int16.Parse(data);
                Console.Write(" fade speed (64) : ");
                data = Console.ReadLine();
                if (data != "") send[251] = (byte)Int16.Parse(data);
              }
              Console.Write(" serial speed (51) : ");
              data = Console.ReadLine();
              if (data != "") send[252] = (byte)Int16.Parse(data);
              Console.Write(" temperature offset (0) : ");
              data = Console.ReadLine();
              if (data != "") send[253] = (byte)Int16.Parse(data);
            }
            // The checksum makes all 256 bytes sum to 0 modulo 256: if the other bytes sum to
            // 0x1234, sum & 0xFF is 0xCC and 0x34 + 0xCC = 0x100. The old checksum is zeroed first
            // so it is not counted.
            send[254] = 0;
            int sum = 0;
            foreach (byte b in send) sum -= b;
            send[254] = (byte)(sum & 0xff);
            // 0xF5 announces the image. The bytes follow one at a time with a 10 ms pause, and a >
            // is printed for every 16 bytes.
            at[0] = 0xf5;
            _serialPort.Write(at, 0, 1);
            int sent = 0;
            foreach (byte b in send) {
              at[0] = b;
              _serialPort.Write(at, 0, 1);
              if (++sent % 16 == 0) Console.Write(">");
              Thread.Sleep(10);
            }
            Console.WriteLine(" finish");
            break;
          case "PICKUP":
            // Only mode bytes with a zero high nibble are accepted: CIEL, with no off, M or F bit.
            if ((color[0] & 0xf0) != 0) {
              Console.WriteLine(" sorry CIEL mode only");
              continue;
            }
            Random rnd = new();
            int[] pick = new int[5];
            // pick[4] = 2 makes measure compare only units 0 and 1, so each random candidate is
            // computed into unit 1's row and judged against unit 0's row.
            pick[4] = 2;
            unit = 1;
            int tries = 1;
            for (; tries < 100; tries++) {
              // The hue byte is drawn from 0 to 191, the range that hueCorrect wraps to;
              // saturation and value keep their current bytes.
              color[1] = (byte)rnd.Next(0, 192);
              hueCorrect();
              hueChroma();
              hueValue();
              string result = measure(pick);
              // Integer score: hue Si (110), chroma Id (80) and value Si (70) over a count of 2 +
              // 2 non-Id ranks give 260/4 = 65, printed as 0.65 and accepted.
              int score = (pick[0]+pick[1]+pick[2]) / pick[3];
              if (score >= 50) {
                Console.Write(result);
                Console.Write(" aesthetic {0:0.00}({1})", score/100f, tries);
                // The candidate replaces the queue as a dash-separated hex string, so the next
                // pass sends it to unit 1 through the hex form of the default branch.
                once = BitConverter.ToString(color);
                Console.WriteLine(" candidate " + once);
                break;
              }
            }
            // tries reaches 100 only when no candidate scored 50.
            if (tries < 100) break;
            Console.WriteLine(" no match");
            break;
          case "HARMONY":
            if ((color[0] & 0xf0) != 0) {
              Console.WriteLine(" sorry CIEL mode only");
              continue;
            }
            // Hue bands are printed around the current unit's hue on the 0 to 299 circle and wrap
            // by 300. With hue 10 and the default row, the identity band is 7 to 13, the first
            // band ends at 225 and the last starts at 94.
            int hu = munsell[unit,0];
            int lo = hu - point[0][3] - 1;
            Console.Write(" hue : *-{0,-3}", lo >= 0 ? lo : lo + 300);
            lo = hu - point[0][2];
            int hi = hu - point[0][1] - 1;
            Console.Write(" {0,3}-{1,-3}", lo >= 0 ? lo : lo + 300, hi >= 0 ? hi : hi + 300);
            lo = hu - point[0][0];
            hi = hu + point[0][0];
            Console.Write(" {0,3}-{1,-3}", lo >= 0 ? lo : lo + 300, hi < 300 ? hi : hi - 300);
            lo = hu + point[0][1];
            hi = hu + point[0][2] - 1;
            Console.Write(" {0,3}-{1,-3}", lo < 300 ? lo : lo - 300, hi < 300 ? hi : hi - 300);
            hi = hu + point[0][3];
            Console.WriteLine(" {0,3}-*", hi < 300 ? hi : hi - 300);
            // Chroma and value bands do not wrap, and bounds outside 0 to 100 print as *. When
            // that row's identity score (point[4][0] or point[5][0]) is zero or less, the
            // sentinels force the identity band to *-*, as the default -130 does for value.
            for (int i=1; i <= 2; i++) {
              int mv = munsell[unit,i];
              lo = mv - point[i][3] - 1;
              Console.Write(" {1} : *-{0,-3}", lo >= 0 ? lo.ToString() : "*", i==1 ? "sat" : "val");
              lo = mv - point[i][2];
              hi = mv - point[i][1] - 1;
              Console.Write(" {0,3}-{1,-3}", lo >= 0 ? lo.ToString() : "*", hi >= 0 ? hi.ToString() : "*");
              lo = mv - point[i][0];
              hi = mv + point[i][0];
              if (point[i+3][0] <= 0) {
                lo = -1;
                hi = 200;
              }
              Console.Write(" {0,3}-{1,-3}", lo >= 0 ? lo.ToString() : "*", hi <= 100 ? hi.ToString() : "*");
              lo = mv + point[i][1];
              hi = mv + point[i][2] - 1;
              Console.Write(" {0,3}-{1,-3}", lo <= 100 ? lo.ToString() : "*", hi <= 100 ? hi.ToString() : "*");
              hi = mv + point[i][3];
              Console.WriteLine(" {0,3}-*", hi <= 100 ? hi.ToString() : "*");
            }
            break;
          case "AESTHETIC":
            if ((color[0] & 0xf0) != 0) {
              Console.WriteLine(" sorry CIEL mode only");
              continue;
            }
            int[] em = new int[5];
            // The default compares units 0 and 1; an argument from 2 to 8 compares every pair
            // among units 0 to n-1.
            int rq = 2;
            var sub = message.Split(' ');
            if (sub.Length > 1) {
              rq = Int16.Parse(sub[1]);
              if (rq < 2 || rq > 8) {
                Console.WriteLine(" illegal count");
                continue;
              }
            }
            em[4] = rq;
            Console.Write(measure(em));
            Console.Write(" h:{0} s:{1} v:{2} c:{3} ->", em[0], em[1], em[2], em[3]);
            // Uses the same 0.50 threshold as PICKUP.
            int aes = (em[0]+em[1]+em[2]) / em[3];
            Console.WriteLine(" {0:0.00} {1}", aes/100f, aes >= 50 ? "good" : "ambiguous");
            break;
          case "HELP":
            Console.WriteLine("< command list 1 >");
            Console.WriteLine("QUIT     exit program");
            Console.WriteLine("BANK     load bank data from file");
            Console.WriteLine("COLOR    display stored color");
            Console.WriteLine("CLEAR    all clear stored data");
            Console.WriteLine("INFO     display send color infomation");
            Console.WriteLine("red      send stored color");
            Console.WriteLine("0aa      send ostwald format color");
            Console.WriteLine("0:color  send to unit number");
            Console.WriteLine("PICKUP     send harmony color");
            Console.WriteLine("HARMONY    display harmony color range");
            Console.WriteLine("AESTHETIC  display aesthetic measure");
            break;
          case "HELP2":
            Console.WriteLine("< command list 2 >");
            Console.WriteLine("CIEL     ciel mode hue,saturation,value");
            Console.WriteLine("LUNE     lune mode hue,depth,speed");
            Console.WriteLine("FINE     fine mode hue1,hue2,offset");
            Console.WriteLine("0-0-0-0  send all hex parameter");
            Console.WriteLine("0,0,0    send 10-digit data with mode");
            Console.WriteLine("M:0,0,0  motor effect with color change");
            Console.WriteLine("F:0,0,0  fade effect with color change");
            Console.WriteLine("A:color  send to all unit");
            Console.WriteLine("S:color  send to unit 0 and shift color");
            break;
          case "HELP3":
            Console.WriteLine("< command list 3 >");
            Console.WriteLine("DISP     display stored binary data");
            Console.WriteLine("RECORD   record e2p data to multiple set WE unit");
            Console.WriteLine("READ     read e2p data from alone WE unit");
            Console.WriteLine("SAVECOL  save stored color data to file");
            Console.WriteLine("SAVEALL  save stored all data to file");
            Console.WriteLine("STORE    store the sent color data with color name");
            Console.WriteLine("... Cherish loved ones and the city");
            break;
          case "RUN":
            at[0] = 0xf7;
            _serialPort.Write(at, 0, 1);
            break;
          case "MONITOR":
            _listen = !_listen;
            Console.WriteLine(_listen ? " <ON>" : " <OFF>");
            break;
          case "VERSION":
            Console.WriteLine("Ciel&Lune {0} (C) 2023 Sample Works", GetVersion());
            break;
          case "HANAKO":
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine(" my cute wife alway togather");
            Console.ForegroundColor = ConsoleColor.Gray;
            break;
          case "HASAKI":
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" my hometown with the coast");
            Console.ForegroundColor = ConsoleColor.Gray;
            break;
          case "TOKYO":
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" live in tokyo city long time");
            Console.ForegroundColor = ConsoleColor.Gray;
            break;
          case "SUMIDA":
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" beautiful cherry blossoms with riverside");
            Console.ForegroundColor = ConsoleColor.Gray;
            break;
          case "TARO":
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(" my nickname , friends call me so");
            Console.ForegroundColor = ConsoleColor.Gray;
            break;
          // Anything else is a color. An optional prefix before ':' picks the unit or effect; the
          // text is then off, a stored name, an Ostwald code, decimal parameters or hex bytes.
          default:
            p = 0;
            string text = message;
            // md is a copy made for this command, so M: and F: affect only this color and not the
            // lasting mode.
            byte md = mode;
            if (message.Contains(':')) {
              string[] sa = message.Split(':');
              switch (sa[0].ToUpper()) {
                // S: sends the 0xF4 shift code, then targets unit 0.
                case "S": unit = 0;
                  at[0] = 0xf4;  // SHIFT
                  _serialPort.Write(at, 0, 1);
                  break;
                case "A": unit = 14;
                  break;
                // M: sets 0x20 only in CIEL; with LUNE or FINE (0x10 set) it is ignored.
                case "M": if ((md & 0x10) != 0) break;
                  md |= 0x20;
                  break;
                case "F": md |= 0x40;
                  break;
                default:
                  // An empty prefix, as in :red, keeps the current unit.
                  if (sa[0].Length > 0) {
                    int n = Int16.Parse(sa[0]);
                    if (n >= 0 && n < 14)
                      unit = n;
                    else {
                      Console.WriteLine(" illegal unit");
                      continue;
                    }
                  }
                  break;
              }
              // Only the text between the first ':' and any second one is used.
              text = sa[1];
            }
            // off sets only the mode byte to 0x80; the other three bytes stay as they were.
            if (text.Equals("off")) color[0] = 0x80;
            else if (names.Exists(x => x.Name.Equals(text))) {
              Array.Copy(send, names.Find(x => x.Name.Equals(text)).Slot*4, color, 0, 4);
              Console.WriteLine(" stored "+BitConverter.ToString(color));
            }
            else if (Regex.IsMatch(text, "^[0-9]+[a-z][a-z]$")) {
              // Ostwald form: a hue number, then saturation and value letters counted from a. Only
              // md's 0x20 and 0x40 bits reach the mode byte. Example 12ca: hueCircle(12) =
              // 107*2/10+64 = 85, c gives 20 and a gives 0.
              color[0] = (byte)(md & 0x60);
              int hue = Int16.Parse(text[..^2]);
              color[1] = (byte)hueCircle(hue);
              int sat = text[^2] - 'a';
              color[2] = (byte)(sat * 10);
              int val = text[^1] - 'a';
              // Value letter v gives 255 - 255/1.15^v, rounded, so b gives 255 - 221.7 = 33.
              color[3] = (byte)Math.Round(255.0 - 255.0 / Math.Pow(1.15, val));
              Console.WriteLine(" ostwald "+BitConverter.ToString(color));
            }
            else if (text.Contains(',')) {
              // Decimal values fill the last bytes: three go to color[1..3] and two to
              // color[2..3]. Four or more leave p below 1, so nothing is sent. An empty entry, as
              // in 10,,30, keeps its byte, and an empty first entry just resends the current
              // color.
              var dex = text.Split(',');
              if (!dex[0].Equals("")) {
                color[0] = md;
                p = 4 - dex.Length;
                if (p < 1) continue;
                foreach (var x in dex) {
                  if (x.Length > 0)
                    color[p] = (byte)Int16.Parse(x);
                  if (++p == 4) break;
                }
              }
            }
            else if (text.Contains('-')) {
              // Hex bytes fill color from color[0] onward, at most four. Empty entries keep their
              // byte, and an empty first entry resends the current color.
              cs = text.Split('-');
              if (! cs[0].Equals("")) {
                p = 0;
                foreach (var x in cs) {
                  if (x.Length > 0)
                    color[p] = (byte)Convert.ToInt16(x, 16);
                  if (++p == 4) break;
                }
              }
            }
            else {
              if (message.Length > 0) Console.WriteLine(" ?");
              continue;
            }
            p = 0;
            // Each byte goes out as two bytes whose high nibble is the unit and whose low nibble
            // is one half of the data: unit 2 and byte 0x5A send 0x25, then 0x2A. Units 0 to 14
            // keep these bytes below 0xF0, the range used by the single-byte commands.
            cm = unit << 4;
            foreach (byte b in color) {
              at[p++] = (byte)(((b & 0xf0) >> 4) + cm);
              at[p++] = (byte)((b & 0x0f) + cm);
            }
            _serialPort.Write(at, 0, 8);
            // The current unit's munsell row is recomputed only when the low five bits of the mode
            // byte are clear.
            if ((color[0] & 0x1f) == 0) {
              hueCorrect();
              hueChroma();
              hueValue();
            }
            break;
        }
      }
      catch (Exception e) {
        Console.WriteLine(e.Message);
      }
    }
    if (keep) {
      at[0] = 0xf7;
      _serialPort.Write(at, 0, 1);
    }
    // Join waits for Read, which exits once it sees _continue false, before the port closes.
    s.Join();
    _serialPort.Close();

    /* hueCircle */
    static int hueCircle(int hue) {
      int val = 0;
      while (hue >= 24) hue -= 24;
      if (hue >= 0) {
        if (hue <10) val = 64 * hue / 10;
        else if (hue < 16) val = 107 * (hue-10) / 10 + 64;
        else if (hue < 24) val = 8 * (hue-16) + 128;
      }
      return val;
    }

    /* loadPoint */
    int loadPoint(string fname) {
      if (! fname.Contains('.')) fname += ".pnt";
      int group = 0;
      try {
        using (StreamReader sr = new(fname))
          while (! sr.EndOfStream) {
            var line = sr.ReadLine();
            if (line.StartsWith('#')) Console.WriteLine(line);
            else {
              var sub = line.Split(",");
              if (sub.Length == 5) {
                int n = 0;
                foreach (var x in sub)
                  point[group][n++] = Convert.ToInt16(x);
                // Reading stops after the sixth row.
                if (++group > 5) break;
              }
            }
          }
      }
      catch (Exception e) {
        Console.WriteLine(" point error: "+e.Message);
        return -1;
      }
      return 0;
    }

    /* hueValue */
    void hueValue() {
      var vm = new int[]{50,100,25,50,100,25,50};
      int b = color[1], n = b;
      while (n >= 64) n -= 64;
      b /= 64;
      b += (color[0] & 12) >> 2;
      int hueAxis;
      if (n < 16) hueAxis = vm[b];
      else hueAxis = vm[b] * (68-n) / 52;
      if (n > 48) hueAxis += vm[b+1];
      else if (n != 0) hueAxis += vm[b+1] * (n+4) / 52;
      // The saturation byte pulls the base toward 97, and the result is then moved halfway to 100.
      hueAxis += (97 - hueAxis) * color[2] / 256;
      hueAxis += (100 - hueAxis) / 2;
      float fract = (256f - color[3])/256f;
      // Scales by 1 + log32((256-color[3])/256): byte 0 keeps the figure and byte 248 gives 1/32,
      // hence 0. With hue 0 and every other byte 0, the base is 50, then 75.
      munsell[unit, 2] = (int)Math.Round(hueAxis * (1.0 + Math.Log(fract, 32)));
    }

    /* hueChroma */
    void hueChroma() {
      int b = color[1];
      while (b >= 64) b -= 64;
      if (b > 32) b = 64 - b;
      b = 320 - b;
      munsell[unit, 1] = b * (256 - color[2]) / 819;
    }

    /* hueCorrect */
    void hueCorrect() {
      int mh = color[1];
      mh += (color[0] & 12) * 16;
      while (mh >= 192) mh -= 192;
      if (mh < 64) mh = 127 * mh / 64;
      else if (mh < 128) mh = 73 * (mh - 64) / 64 + 127;
      else mh = 100 * (mh - 128)/64 + 200;
      munsell[unit, 0] = mh;
    }

    /* measure */
    string measure(int[] sa) {
      string r = "";
      Array.Clear(sa, 0, 3);
      sa[3] = sa[4];
      for (int p = 0; p < sa[4]; p++)
        for (int q = p+1; q < sa[4]; q++) {
          r += $" {p}-{q}";
          for (int w = 0; w < 3; w++) {
            int dif = Math.Abs(munsell[p,w] - munsell[q,w]);
            // Hue lies on a circle of 300, so a gap of 200 counts as 100.
            if (w == 0 && dif > 150) dif = 300 - dif;
            // pos is the first threshold above the gap: with hue thresholds 3, 21, 36, 84, 1000, a
            // gap of 25 gives pos 2 (Si) and, with the default scores, adds 110.
            int pos = Array.FindIndex(point[w], x => x > dif);
            if (pos != 0) sa[3]++;
            sa[w] += point[w+3][pos];
            r += target[w] + rank[pos];
          }
          r += "\n";
        }
      return r;
    }
  }

  /* loadCommand */
  static string loadCommand(string fname) {
    if (! fname.Contains('.')) fname += ".cmd";
    string s = "";
    using (StreamReader sr = new(fname)) {
      while (! sr.EndOfStream) {
        string fl = sr.ReadLine();
        if (fl.StartsWith('#')) Console.WriteLine(fl);
        else if (fl.IndexOf("command") < 0) s += fl + ";";
      }
    }
    return s;
  }

  /* GetVersion */
  static string GetVersion() {
    AssemblyName n = Assembly.GetExecutingAssembly().GetName();
    return n.Name + " " + n.Version.ToString(3);
  }

  /* GetSecond */
  static string GetSecond(string message, string prompt) {
    string[] subs = message.Split(' ');
    if (subs.Length > 1) return subs[1];
    Console.Write(prompt + " : ");
    return Console.ReadLine();
  }

  /* ExistCheck */
  static bool ExistCheck(string fname) {
    if (File.Exists(fname)) {
      Console.Write(" File exist overwrite? Yes/no : ");
      if (Console.ReadLine().ToUpper().StartsWith('N')) {
        Console.WriteLine(" save cancel");
        return true;
      }
    }
    return false;
  }

  /* BankFile */
  static int BankFile(string fname, List<Label> names) {
    int ln = 0;
    try {
      names.Clear();
      Array.Fill<byte>(send, 0xff);
      send[255] = 0;
      int np = 0;
      if (! fname.Contains('.')) fname += ".bnk";
      using (StreamReader sr = new(fname))
        while (! sr.EndOfStream) {
          ln++;
          string fl = sr.ReadLine();
          if (fl.StartsWith('#')) Console.WriteLine(" " + fl);
          else {
            // Null separators split on any whitespace, so the name after a tab or spaces is
            // subs[1] and only its first word is kept.
            string[] subs = fl.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (subs.Length != 0 && subs[0].Contains('-')) {
              foreach (var x in subs[0].Split('-')) {
                if (np >= 256) break;
                send[np++] = (byte)Convert.ToInt16(x, 16);
              }
              // A SAVECOL row of four bytes names its own slot; after a 16-byte row, the name
              // would go to the last slot of that row.
              if (subs.Length > 1) names.Add(new Label(subs[1], (np-4)/4));
            }
          }
        }
      // Bit 0 of the config byte marks a loaded bank; for a SAVEALL file, it is ORed into the
      // config byte read from the file.
      if (np > 0) send[255] |= 1;
      return np;
    }
    catch (Exception e) {
      Console.WriteLine(" bank error: {0} at {1}", e.Message, ln);
      return -1;
    }
  }

  /* Read */
  static void Read() {
    byte[] s = new byte[16];
    while (_continue) {
      int n = _serialPort.Read(s, 0, Math.Min(_serialPort.BytesToRead, s.Length));
      for (int i = 0; i < n; i++) {
        if (_store) {
          if (_rc >= 0) send[_rc] = s[i];
          // _rc also advances for discarded bytes, and storing ends right after send[255].
          if (_rc++ == 255) _store = false;
        }
        else if (_listen) Console.WriteLine("<{0}>", s[i].ToString("X2"));
      }
    }
  }
}
