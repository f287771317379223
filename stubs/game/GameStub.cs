// Stand-in for ValnoVik.exe (the game is not part of this project): appends one line to ValnoVik.log
// in its own folder, saying that it started and whether 127.0.0.1:7000 was open, then exits.
using System;
using System.IO;
using System.Net.Sockets;

class GameStub {
    static void Main() {
        bool open;
        try { using (new TcpClient("127.0.0.1", 7000)) open = true; } catch (SocketException) { open = false; }
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValnoVik.log"),
            DateTime.Now + " ValnoVik started; 127.0.0.1:7000 " + (open ? "open" : "closed") + Environment.NewLine);
    }
}
