// Stand-in for the light units that src/Remote.cs drives, which these machines lack: a plain
// player of the units' serial line, so that the program runs here. stubs/run starts it on one end
// of a pty pair. Its log goes to standard error.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

class Unit {
  static void Main(string[] args) {
    SerialPort port = new(args[0], 19200, Parity.None, 8, StopBits.One);
    port.Open();
    byte[,] units = new byte[14,4];
    byte[] color = new byte[4];
    // The e2p memory is all 0xFF with the last byte 0 until a RECORD.
    byte[] e2p = new byte[256];
    Array.Fill<byte>(e2p, 0xff);
    e2p[255] = 0;
    byte[] heard = new byte[512];
    int nibble = 0, record = -1;
    bool f3 = false;
    while (true) {
      int n = port.Read(heard, 0, heard.Length);
      // Every byte goes back: on the units' line the PC hears what it sends, through its USB
      // adapter, which passes on what it hears some 16 ms later.
      Thread.Sleep(16);
      port.Write(heard, 0, n);
      for (int k = 0; k < n; k++) {
        byte b = heard[k];
        if (record >= 0) {
          e2p[record++] = b;
          if (record < 256) continue;
          record = -1;
          int sum = 0;
          foreach (byte x in e2p) sum += x;
          Log("RECORD sum " + (sum % 256 == 0 ? "0" : "not 0"));
        }
        else if (f3) {
          f3 = false;
          if (b == 0xf0) Log("SKIP");
          else if (b == 0xf1) Log("STOP");
          else if (b == 0xf3) {
            Log("SECRET");
            byte[] text = [.. Encoding.ASCII.GetBytes("stand-in for the light units"), 0xff];
            port.Write(text, 0, text.Length);
          }
        }
        else if (b < 0xf0) {
          // Top nibble: the unit (14 for all). Low nibble: half of a colour byte, high half first.
          int unit = b >> 4;
          color[nibble / 2] = (byte)((color[nibble / 2] << 4) | (b & 0x0f));
          if (++nibble < 8) continue;
          nibble = 0;
          for (int u = 0; u < 14; u++)
            if (u == unit || unit == 14)
              for (int i = 0; i < 4; i++) units[u,i] = color[i];
          Log("unit " + (unit == 14 ? "A" : unit) + " " + BitConverter.ToString(color));
        }
        else switch (b) {
          case 0xf0: Log("SYNC"); break;
          case 0xf2: Log("CHECK"); break;
          case 0xf3: f3 = true; break;
          case 0xf4:
            // Each unit takes the colour of the unit before it; unit 0 gets the colour that follows.
            for (int u = 13; u > 0; u--)
              for (int i = 0; i < 4; i++) units[u,i] = units[u-1,i];
            Log("SHIFT");
            break;
          case 0xf5: record = 0; break;
          case 0xf6:
            Log("READ");
            port.Write(e2p, 0, 256);
            break;
          case 0xf7: Log("RUN"); break;
        }
      }
    }
  }

  /* Log */
  static void Log(string s) {
    Console.Error.WriteLine(s);
  }
}
