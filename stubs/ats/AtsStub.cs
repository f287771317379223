// Stand-in for ATS_GUI.exe (the real ATS is not part of this project): after about two seconds it
// listens on 127.0.0.1:7000, as ATS does once ready, and accepts connections until it is ended.
using System.Net;
using System.Net.Sockets;
using System.Threading;

class AtsStub {
    static void Main() {
        Thread.Sleep(2000);
        var l = new TcpListener(IPAddress.Loopback, 7000);
        l.Start();
        while (true) l.AcceptTcpClient().Close();
    }
}
